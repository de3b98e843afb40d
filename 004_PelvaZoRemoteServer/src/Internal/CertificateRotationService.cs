using System.Security.Cryptography.X509Certificates;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Hub;
using PelvaZo.Remote.Server.Tls;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// Periodic background task that watches the self-signed cert's expiry and rotates
/// it before clients see anything expire. Two responsibilities:
///
/// 1. Every <see cref="CheckInterval"/> (default 24h), check
///    <c>cert.NotAfter - now &lt;= RenewBefore</c>; if so, ask the
///    <see cref="CertificateProvisioner"/> to regenerate.
/// 2. Broadcast <c>PairingRotated(fingerprint, rotatedAt)</c> to all connected hub clients.
///    Clients that adopt the new fingerprint update their pinned cert; clients that don't
///    see rejected HTTPS calls.
///
/// This service is intentionally lightweight: it never touches secret material beyond
/// what the provisioner does, never logs the cert PFX or token, and survives transient
/// failures (logs them at <c>LogLevel.Warning</c> and waits for the next interval).
/// </summary>
internal sealed class CertificateRotationService : BackgroundService
{
    /// <summary>Default time before <c>NotAfter</c> at which we kick off rotation.</summary>
    public static readonly TimeSpan RenewBefore = TimeSpan.FromDays(60);

    /// <summary>Default interval between expiry checks.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    private readonly CertificateProvisioner _provisioner;
    private readonly IHubContext<PelvaZoHub> _hub;
    private readonly ILogger<CertificateRotationService> _logger;
    private readonly TimeProvider _clock;

    /// <summary>Creates a new instance.</summary>
    public CertificateRotationService(
        CertificateProvisioner provisioner,
        IHubContext<PelvaZoHub> hub,
        ILogger<CertificateRotationService> logger,
        TimeProvider? clock = null)
    {
        _provisioner = provisioner;
        _hub = hub;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Delay first check so the cert is loaded before we look at it.
        try
        {
            // Waits on the injected clock, so a fake TimeProvider can advance past this delay in
            // tests.
            await Task.Delay(TimeSpan.FromSeconds(5), _clock, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the startup delay exits without logging.
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop keeps going. The next attempt comes one
                // CheckInterval later.
                _logger.LogWarning(ex, "Cert rotation check failed; will retry on next interval.");
            }

            try
            {
                await Task.Delay(CheckInterval, _clock, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Single expiry check + (if needed) rotation.
    /// </summary>
    public async Task CheckOnceAsync(CancellationToken ct)
    {
        var cert = _provisioner.CurrentCertificate;
        // No cert loaded yet; the next interval checks again.
        if (cert is null)
        {
            return;
        }

        var now = _clock.GetUtcNow();
        var remaining = cert.NotAfter.ToUniversalTime() - now;
        // With the 2-year cert and 60-day RenewBefore, rotation happens at the first daily check
        // on or after roughly day 670.
        if (remaining > RenewBefore)
        {
            return;
        }

        _logger.LogInformation(
            "Certificate nearing expiry ({NotAfter:u}); rotating automatically.",
            cert.NotAfter.ToUniversalTime());

        await RotateAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Force a rotation + broadcast without waiting for the expiry timer.
    /// </summary>
    public async Task RotateAsync(CancellationToken ct)
        => await BroadcastAsync(await _provisioner.RegenerateAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    /// <summary>
    /// Serves and announces a certificate that pelvazo-remote --regenerate-cert wrote from another
    /// process, once its file and password can be read.
    /// </summary>
    public async Task ReloadChangedAsync(CancellationToken ct)
    {
        if (await _provisioner.ReloadIfChangedAsync(ct).ConfigureAwait(false) is { } fresh)
            await BroadcastAsync(fresh, ct).ConfigureAwait(false);
    }

    private async Task BroadcastAsync(X509Certificate2 fresh, CancellationToken ct)
    {
        // Taken once the new cert is loaded, so it marks when the new cert became active.
        var rotatedAt = _clock.GetUtcNow();

        // Best-effort broadcast to every connected hub client.
        var dto = new PairingRotatedDto(
            CertificateProvisioner.FormatFingerprint(fresh),
            rotatedAt);

        try
        {
            // A failed broadcast doesn't undo the rotation; the new cert stays active. The
            // fingerprint uses the same format as CurrentFingerprint.
            await _hub.Clients.All.SendAsync("PairingRotated", dto, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast PairingRotated; clients will discover the change on next reconnect.");
        }
    }
}
