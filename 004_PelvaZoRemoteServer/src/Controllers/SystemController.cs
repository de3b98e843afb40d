/*
 * Reports server status to remote clients: an anonymous health check, the caller's address,
 * diagnostics on hub connections, the TLS certificate and auth failures, and the capability list
 * clients check for features. Version and uptime come from shared private helpers.
 */
using System.Reflection;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Hub;
using PelvaZo.Remote.Server.Internal;
using PelvaZo.Remote.Server.Tls;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace PelvaZo.Remote.Server.Controllers;

[ApiController, Authorize]
public sealed class SystemController : RemoteApiControllerBase
{
    /// <summary>
    /// Uptime counts from when this type's statics are initialized, not necessarily from process
    /// start.
    /// </summary>
    private static readonly DateTimeOffset s_startedAt = DateTimeOffset.UtcNow;

    [HttpGet("/api/v1/health"), AllowAnonymous]
    public ActionResult<HealthDto> Health() => Ok(new HealthDto("ok", ApiVersion.Major, Version(), UptimeSeconds()));

    [HttpGet("/api/v1/me")]
    public ActionResult<MeDto> Me() => Ok(new MeDto(HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown", ApiVersion.Major));

    [HttpGet("/api/v1/diag")]
    public ActionResult<DiagDto> Diag([FromServices] IHubConnectionRegistry hub, [FromServices] IOptions<RemoteServerOptions> options, [FromServices] IServiceProvider services)
    {
        // The rate limiter must be registered or this throws; the certificate provisioner is
        // optional, leaving fingerprint and expiry null when absent.
        var rateLimiter = services.GetRequiredService<AuthFailureRateLimiter>();
        var provisioner = services.GetService<CertificateProvisioner>();
        return Ok(new DiagDto(hub.ActiveConnectionCount, provisioner?.CurrentFingerprint, provisioner?.CurrentCertificate?.NotAfter.ToUniversalTime(), rateLimiter.RecentFailureCount, options.Value.EffectiveTlsMode().ToString(), UptimeSeconds()));
    }

    [HttpGet("/api/v1/info")]
    public ActionResult<ServerInfoDto> Info([FromServices] IOptions<RemoteServerOptions> options)
    {
        var caps = new[]
        {
            "tracks", "albums", "artists",
            "artwork",
            "stream", "stream-aac", "plays", "patch", "playlists", "playlists-write", "playlist-transfer",
            "playlist-curation", "playlist-dynamic-definition", "playlist-tag-constraints",
            "queue", "queue-write", "session"
        };
        // host-playback is advertised only when an IHostPlayback service is registered.
        if (HttpContext.RequestServices.GetService<IHostPlayback>() is not null)
            caps = [.. caps, "host-playback"];
        return Ok(new ServerInfoDto(Version(), caps, "/hub/v1", options.Value.EffectiveTlsMode().ToString(), Environment.MachineName));
    }
    /// <summary>
    /// Whole seconds, truncated by the cast.
    /// </summary>
    private static long UptimeSeconds() => (long)(DateTimeOffset.UtcNow - s_startedAt).TotalSeconds;
    /// <summary>
    /// Prefers the informational version, then the assembly version, then "0.0.0".
    /// </summary>
    private static string Version() => typeof(SystemController).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? typeof(SystemController).Assembly.GetName().Version?.ToString() ?? "0.0.0";
}
