using System.Net;
using System.Security.Authentication;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.Client;

public class RemoteConnectionValidatorTests
{
    private static readonly PairingBlob Pairing = new(1, "http://127.0.0.1:5734", "host", "phone", "tok", null);

    [Theory]
    [InlineData(1, HttpStatusCode.OK, "", RemoteConnectionValidationOutcome.Success)]
    [InlineData(2, HttpStatusCode.OK, "", RemoteConnectionValidationOutcome.ApiVersionMismatch)]
    [InlineData(1, HttpStatusCode.Unauthorized, "", RemoteConnectionValidationOutcome.Unauthorized)]
    [InlineData(1, HttpStatusCode.OK, "queue,artwork", RemoteConnectionValidationOutcome.MissingCapabilities)]
    public async Task Outcome_follows_the_servers_answers(int apiMajor, HttpStatusCode infoStatus, string lacking, RemoteConnectionValidationOutcome expected)
    {
        var features = RemoteConnectionValidator.RequiredCapabilities.Except(lacking.Split(',')).ToArray();
        var handler = new RecordingHandler(request => request.RequestUri!.AbsolutePath == RemoteRoutes.Health
            ? RecordingHandler.Json(new HealthDto("ok", apiMajor, "1.0", 5))
            : infoStatus == HttpStatusCode.OK
                ? RecordingHandler.Json(new ServerInfoDto("1.0", features, "/hub/v1", "None", "nas"))
                : new HttpResponseMessage(infoStatus));

        var result = await new RemoteConnectionValidator(_ => handler.Client()).ValidateAsync(Pairing);

        Assert.Equal(expected, result.Outcome);
        if (expected == RemoteConnectionValidationOutcome.MissingCapabilities)
            Assert.Equal(["artwork", "queue"], result.MissingCapabilities);
    }

    [Fact]
    public async Task A_tls_failure_is_a_pin_mismatch_only_when_the_pairing_pins_a_fingerprint()
    {
        var handler = new RecordingHandler(_ => throw new HttpRequestException("handshake", new AuthenticationException("remote certificate rejected")));
        var validator = new RemoteConnectionValidator(_ => handler.Client());
        var pinned = Pairing with { Endpoint = "https://127.0.0.1:5734", CertFingerprint = string.Join(":", Enumerable.Repeat("AB", 32)) };

        Assert.Equal(RemoteConnectionValidationOutcome.TlsPinMismatch, (await validator.ValidateAsync(pinned)).Outcome);
        Assert.Equal(RemoteConnectionValidationOutcome.Unreachable, (await validator.ValidateAsync(Pairing)).Outcome);
    }
}
