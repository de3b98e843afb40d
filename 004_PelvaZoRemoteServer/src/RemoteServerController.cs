/*
 * Serializes start, stop and option changes on a RemoteServerHost through one semaphore, so each
 * runs alone. Start and stop do nothing when the host is already in the wanted state. ApplyAsync
 * stops a running host, edits the shared options object in place, then starts the host again only
 * if the options leave it enabled. Certificate rotation goes straight to the host without taking
 * the semaphore.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelvaZo.Remote.Server;

public sealed class RemoteServerController
{
    private readonly RemoteServerHost _host;
    private readonly RemoteServerOptions _options;
    private readonly ILogger<RemoteServerController> _logger;
    /// <summary>
    /// Count 1 admits one caller at a time; a wait can be cancelled through the token before entry.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RemoteServerController(RemoteServerHost host, RemoteServerOptions options, ILogger<RemoteServerController> logger)
    {
        _host = host;
        _options = options;
        _logger = logger;
    }

    public bool IsRunning => _host.IsRunning;

    public RemoteServerOptions CurrentOptions => _options;

    public async Task StartAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_host.IsRunning) return;
            await _host.StartAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_host.IsRunning) return;
            await _host.StopAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ApplyAsync(Action<RemoteServerOptions> mutate, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var wasRunning = _host.IsRunning;
            // Stopping first means the host never runs while the options are being changed.
            if (wasRunning) await _host.StopAsync(ct).ConfigureAwait(false);
            mutate(_options);
            _logger.LogInformation("Remote server options updated: enabled={Enabled} bind={Bind} port={Port}",
                _options.Enabled, _options.BindMode, _options.Port);
            // Starts whenever Enabled is set, even if the host was stopped before; wasRunning only
            // decides whether to stop.
            if (_options.Enabled) await _host.StartAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task RotateCertificateAsync(CancellationToken ct = default)
        => _host.RotateCertificateAsync(ct);
}
