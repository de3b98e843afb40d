/*
 * Decides whether the mDNS service advertisement should exist, and creates or tears down one
 * IMdnsAdvertisement instance to match. Start subscribes to connectivity changes and evaluates the
 * rule. Each connectivity event, and Dispose, re-evaluate it under the same lock, so at most one
 * advertisement is held at a time. Advertising requires effective connectivity, the AdvertiseMdns
 * option and LAN bind mode. After every teardown a fresh instance comes from the factory rather
 * than an old one being restarted.
 */
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Remote.Server.Internal;

internal sealed class MdnsAdvertisingPolicy : IDisposable
{
    private readonly RemoteServerOptions _options;
    private readonly IConnectivityService _connectivity;
    private readonly Func<IMdnsAdvertisement> _createAdvertisement;
    private readonly Action<Exception>? _reportFailure;
    private readonly object _gate = new();

    /// <summary>
    /// Set only by UpdateAdvertisement and cleared only by StopAdvertisement, both of which run
    /// with _gate held, so null here means nothing is being advertised.
    /// </summary>
    private IMdnsAdvertisement? _advertisement;
    private bool _running;
    private bool _disposed;

    public MdnsAdvertisingPolicy(
        RemoteServerOptions options,
        IConnectivityService connectivity,
        Func<IMdnsAdvertisement> createAdvertisement,
        Action<Exception>? reportFailure = null)
    {
        _options = options;
        _connectivity = connectivity;
        _createAdvertisement = createAdvertisement;
        _reportFailure = reportFailure;
    }

    public void Start()
    {
        lock (_gate)
        {
            // Repeated Start calls are no-ops, and Start after Dispose never subscribes again.
            if (_disposed || _running)
                return;

            _running = true;
            if (_connectivity is not null)
                _connectivity.EffectiveConnectivityChanged += ConnectivityChanged;
            UpdateAdvertisement();
        }
    }

    private void ConnectivityChanged(bool online)
    {
        lock (_gate)
        {
            if (!online && _running && !_disposed)
            {
                // Sending a goodbye while the same connectivity signal is still
                // unwinding can introduce MulticastService teardown crashes.
                // Dispose the instance instead; restoration creates a fresh one.
                StopAdvertisement(sendGoodbye: false);
            }

            // When online, this recreates the advertisement if it was torn down; when offline,
            // advertising is disallowed and the stop it calls finds nothing left to stop.
            UpdateAdvertisement();
        }
    }

    private void UpdateAdvertisement()
    {
        if (!_running || _disposed)
            return;

        // A missing connectivity service counts as online.
        var effectiveOnline = _connectivity?.IsEffectivelyOnline ?? true;
        var shouldAdvertise = effectiveOnline &&
            _options.AdvertiseMdns &&
            _options.BindMode == RemoteServerBindMode.Lan;

        if (!shouldAdvertise)
        {
            // A goodbye is only attempted while effectively online; when offline the instance is
            // just stopped and disposed.
            StopAdvertisement(sendGoodbye: effectiveOnline);
            return;
        }

        if (_advertisement is not null)
            return;

        try
        {
            _advertisement = _createAdvertisement();
            _advertisement.Start(
                _options.Port,
                "PelvaZo on " + Environment.MachineName,
                _options.EffectiveTlsMode());
        }
        catch (Exception ex)
        {
            // A failed start leaves no half-started instance in the field; a later connectivity
            // event tries again.
            StopAdvertisement(sendGoodbye: false);
            _reportFailure?.Invoke(ex);
        }
    }

    private void StopAdvertisement(bool sendGoodbye)
    {
        // The field is cleared before Stop runs, so even if Stop throws, the instance is still
        // disposed and no longer referenced.
        var advertisement = _advertisement;
        _advertisement = null;
        if (advertisement is null)
            return;

        try { advertisement.Stop(sendGoodbye); }
        finally { advertisement.Dispose(); }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            _running = false;
            if (_connectivity is not null)
                _connectivity.EffectiveConnectivityChanged -= ConnectivityChanged;
            StopAdvertisement(sendGoodbye: _connectivity?.IsEffectivelyOnline ?? true);
        }
    }
}
