/*
 * Tests RemoteConnectionValidator in two ways. The theory answers health and server-info requests
 * through RecordingHandler and checks that the API major version, the info status and the
 * advertised capabilities each lead to their own outcome. The fact creates a self-signed
 * certificate for the loopback address, serves real HTTPS on a free port, and checks that a
 * pairing pinned to that certificate's fingerprint validates while a pairing pinned to another
 * fingerprint is refused as a TLS pin mismatch.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.Client;

public class RemoteConnectionValidatorTests
{
    /// <summary>
    /// Plain-HTTP loopback pairing with no pinned fingerprint; the fact below replaces the endpoint
    /// with HTTPS and adds a fingerprint.
    /// </summary>
    private static readonly PairingBlob Pairing = new(1, "http://127.0.0.1:5734", "host", "phone", "tok", null);

    [Theory]
    [InlineData(1, HttpStatusCode.OK, "", RemoteConnectionValidationOutcome.Success)]
    [InlineData(2, HttpStatusCode.OK, "", RemoteConnectionValidationOutcome.ApiVersionMismatch)]
    [InlineData(1, HttpStatusCode.Unauthorized, "", RemoteConnectionValidationOutcome.Unauthorized)]
    [InlineData(1, HttpStatusCode.OK, "queue,artwork", RemoteConnectionValidationOutcome.MissingCapabilities)]
    public async Task Outcome_follows_the_servers_answers(int apiMajor, HttpStatusCode infoStatus, string lacking, RemoteConnectionValidationOutcome expected)
    {
        // The server advertises every required capability except the listed ones. An empty string
        // splits into one empty entry, which removes nothing; "queue,artwork" removes both, and
        // the result must report them sorted as artwork, queue.
        var features = RemoteConnectionValidator.RequiredCapabilities.Except(lacking.Split(',')).ToArray();
        // Health answers with the theory's API major; any other path counts as the info request
        // and gets either the features or a bare error status.
        var handler = new RecordingHandler(request => request.RequestUri!.AbsolutePath == RemoteRoutes.Health
            ? RecordingHandler.Json(new HealthDto("ok", apiMajor, "1.0", 5))
            : infoStatus == HttpStatusCode.OK
                ? RecordingHandler.Json(new ServerInfoDto("1.0", features, "/hub/v1", "None", "nas"))
                : new HttpResponseMessage(infoStatus));

        // The factory ignores its argument and returns a client over this handler, so no socket is
        // opened.
        var result = await new RemoteConnectionValidator(_ => handler.Client()).ValidateAsync(Pairing);

        Assert.Equal(expected, result.Outcome);
        if (expected == RemoteConnectionValidationOutcome.MissingCapabilities)
            Assert.Equal(["artwork", "queue"], result.MissingCapabilities);
    }

    [Fact]
    public async Task A_self_signed_server_passes_with_its_pinned_fingerprint_and_is_refused_with_another()
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=pelvazo-test", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        // The loopback address goes into the subject alternative names, so the certificate names
        // the host the client connects to.
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The validity window spans a day on either side of now, so the certificate is current
        // when the handshake runs.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Port 0 lets the operating system pick a free port, read back from LocalEndpoint below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The server loop runs unawaited; Stop makes its pending accept fail, which ends the loop.
        _ = ServeAsync(listener, certificate);
        var endpoint = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        var validator = new RemoteConnectionValidator();

        // The fingerprint is lowercased here, so a pass also shows the comparison ignores case.
        var pinned = await validator.ValidateAsync(Pairing with { Endpoint = endpoint, CertFingerprint = CertificatePinningHandler.ComputeFingerprint(certificate).ToLowerInvariant() });
        // A fingerprint of the right shape that the certificate does not have.
        var swapped = await validator.ValidateAsync(Pairing with { Endpoint = endpoint, CertFingerprint = string.Join(":", Enumerable.Repeat("AB", 32)) });
        listener.Stop();

        Assert.Equal(RemoteConnectionValidationOutcome.Success, pinned.Outcome);
        Assert.Equal(RemoteConnectionValidationOutcome.TlsPinMismatch, swapped.Outcome);
    }

    /// <summary>A one-request-per-connection HTTPS responder for health and info.</summary>
    private static async Task ServeAsync(TcpListener listener, X509Certificate2 certificate)
    {
        // Web options give the camelCase names the client reads; the info lists every required
        // capability, so only the pin decides the outcome.
        var info = JsonSerializer.Serialize(new ServerInfoDto("1.0", RemoteConnectionValidator.RequiredCapabilities.ToArray(), "/hub/v1", "SelfSigned", "nas"), JsonSerializerOptions.Web);
        var health = JsonSerializer.Serialize(new HealthDto("ok", 1, "1.0", 5), JsonSerializerOptions.Web);
        while (true)
        {
            // One request per connection: the response sends Connection: close and the client is
            // disposed after the reply.
            using var client = await listener.AcceptTcpClientAsync();
            // A refused pin aborts the handshake from the client side, which shows up here as an
            // authentication or IO error; both are swallowed so the loop keeps accepting.
            try
            {
                await using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(certificate);
                using var reader = new StreamReader(tls, leaveOpen: true);
                // The request target is the second space-separated field of the request line, for
                // example the path in "GET path HTTP/1.1".
                var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                // Skips the headers up to the blank line; these GET requests carry no body.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                var body = Encoding.UTF8.GetBytes(path == RemoteRoutes.Health ? health : info);
                await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await tls.WriteAsync(body);
            }
            catch (AuthenticationException) { }
            catch (IOException) { }
        }
    }
}
