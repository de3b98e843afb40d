/*
 * Starts the server with its TLS mode set to user-cert from a freshly made self-signed PFX, then
 * checks the mode it reports over HTTPS.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PelvaZo.Remote.Contracts;
using PelvaZo.Tests.RemoteServer.Library;

namespace PelvaZo.Tests.StandaloneHost;

/// <summary>pelvazo-remote serving with the --tls values its help names.</summary>
[Collection(nameof(LibraryServer))]
public sealed class TlsModeTests(LibraryServer server)
{
    [Fact]
    public async Task Serving_takes_the_tls_mode_as_the_help_spells_it()
    {
        using var key = RSA.Create(2048);
        // Valid from a day before now to a day after, so the certificate is current when the
        // server loads it.
        using var certificate = new CertificateRequest("CN=user", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(server.Data, "user.pfx");
        await File.WriteAllBytesAsync(pfx, certificate.Export(X509ContentType.Pfx, "secret"));

        // This password must match the one the PFX was exported with.
        var https = await server.StartAsync(new Dictionary<string, string> { ["PELVAZO_USER_CERT_PASSWORD"] = "secret" },
            "--tls", "user-cert", "--user-cert-path", pfx);
        // The flag spelled user-cert comes back as UserCert.
        Assert.Equal("UserCert", (await server.GetAsync<ServerInfoDto>("/api/v1/info", https)).TlsMode);
    }
}
