/*
 * Tests the remote server host on its own and the option rules it starts from. FreePort asks the
 * OS for an unused loopback port; the host tests here and elsewhere bind the server to it. One
 * test starts the host over an in-memory SQLite database and checks health, auth and stopping. The
 * others check which options the validator refuses and how text is parsed into TLS and bind modes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server;

namespace PelvaZo.Tests.RemoteServer;

public sealed class RemoteServerHostTests
{
    /// <summary>A loopback port that was free a moment ago.</summary>
    internal static int FreePort()
    {
        // Port 0 lets the OS choose; the listener stops at once, so another process could take the
        // port before the caller binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Host_serves_health_on_a_loopback_port_without_a_token_and_stops()
    {
        var port = FreePort();
        // The app provides the database that device tokens are checked against.
        await using var services = new ServiceCollection().AddLogging()
            .AddDbContextFactory<PelvaZoDbContext>(o => o.UseSqlite("DataSource=:memory:"))
            .AddPelvaZoRemoteServer(o => o.Port = port).BuildServiceProvider();
        var host = services.GetRequiredService<RemoteServerHost>();

        await host.StartAsync();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            var health = await http.GetFromJsonAsync<HealthDto>("/api/v1/health");
            Assert.Equal("ok", health!.Status);
            // Health answers without a token, while /me answers 401 without one.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/v1/me")).StatusCode);
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion fails.
            await host.StopAsync();
        }

        Assert.False(host.IsRunning);
    }

    [Fact]
    public void Validator_refuses_what_the_server_cannot_bind()
    {
        var validator = new RemoteServerOptionsValidator();
        // A null failure list counts as no failures.
        string[] Failures(RemoteServerOptions o) => validator.Validate(null, o).Failures?.ToArray() ?? [];

        // With the default bind, both a network range and a single address are accepted.
        Assert.Empty(Failures(new RemoteServerOptions { ForwardedHeadersKnownNetworks = ["10.0.0.0/8", "192.168.1.2"] }));
        // Each case below breaks exactly one rule and expects exactly one failure.
        Assert.Single(Failures(new RemoteServerOptions { Port = 0 }));
        Assert.Single(Failures(new RemoteServerOptions { TlsMode = RemoteServerTlsMode.UserCert }));
        Assert.Single(Failures(new RemoteServerOptions { PublicEndpoint = "http://music.example.org" }));
        // A Lan bind trusts single proxy addresses only.
        Assert.Single(Failures(new RemoteServerOptions { BindMode = RemoteServerBindMode.Lan, ForwardedHeadersKnownNetworks = ["10.0.0.0/8", "10.0.0.7/32"] }));
        // A prefix of 33 exceeds the 32 bits of an IPv4 address.
        Assert.Single(Failures(new RemoteServerOptions { ForwardedHeadersKnownNetworks = ["10.0.0.0/33"] }));
    }

    [Fact]
    public void Preferences_read_modes_as_the_command_line_writes_them()
    {
        Assert.Equal(RemoteServerTlsMode.UserCert, RemoteServerPreferences.ParseTlsMode("user-cert"));
        Assert.Equal(RemoteServerTlsMode.SelfSigned, RemoteServerPreferences.ParseTlsMode("selfsigned"));
        Assert.Null(RemoteServerPreferences.ParseTlsMode(null));
        // Unknown TLS text gives null, while unknown bind text below falls back to Loopback.
        Assert.Null(RemoteServerPreferences.ParseTlsMode("7"));
        Assert.Equal(RemoteServerBindMode.Lan, RemoteServerPreferences.ParseBindMode("lan"));
        Assert.Equal(RemoteServerBindMode.Loopback, RemoteServerPreferences.ParseBindMode("wifi"));
        // A Lan bind with no TLS mode set resolves to SelfSigned.
        Assert.Equal(RemoteServerTlsMode.SelfSigned, new RemoteServerOptions { BindMode = RemoteServerBindMode.Lan }.EffectiveTlsMode());
    }
}
