using System.Net.NetworkInformation;
using Makaretu.Dns;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// Publishes one DNS-SD profile per Start. The gate is shared with the interface handler so that
/// Stop cannot race with a re-announce.
/// </summary>
internal sealed class MdnsAdvertiser : IMdnsAdvertisement
{
    public const string ServiceType = "_pelvazo-remote._tcp";

    private readonly object _gate = new();
    private MulticastService? _mdns;
    private ServiceDiscovery? _sd;
    private ServiceProfile? _profile;
    private EventHandler<NetworkInterfaceEventArgs>? _interfaceDiscovered;

    public void Start(int port, string instanceName, RemoteServerTlsMode tlsMode)
    {
        lock (_gate)
        {
            // `_mdns` is kept in a field so that `Stop()` can tear it down
            // in a well-ordered way.
            _mdns = new MulticastService();
            // Each Start builds new instances. Calling Start again without Stop drops the previous
            // ones without disposing them.
            _sd = new ServiceDiscovery(_mdns);

            // The casts to DomainName and ushort assume the instance name is valid as a label and
            // the port is between 0 and 65535. A larger value wraps around.
            _profile = new ServiceProfile(
                instanceName: (DomainName)instanceName,
                serviceName:  (DomainName)ServiceType,
                port:         (ushort)port);

            _profile.AddProperty("version", "1");
            // `tls` carries the effective TLS mode so a browsing client can
            // tell how the server is secured. Computed by the caller to keep
            // policy resolution out of this class.
            _profile.AddProperty("tls", tlsMode.ToString());
            _sd.Advertise(_profile);

            // Re-announce whenever a network interface is discovered so the
            // announcement also reaches interfaces that come up after start.
            _interfaceDiscovered = (_, _) =>
            {
                lock (_gate)
                {
                    try
                    {
                        if (_profile is not null) _sd?.Announce(_profile);
                    }
                    catch
                    {
                        // unpublishing race; the next NetworkInterfaceDiscovered
                        // tick or dispose-time Unadvertise will converge state.
                    }
                }
            };
            _mdns.NetworkInterfaceDiscovered += _interfaceDiscovered;
            // The handler is attached before Start so interfaces found during startup also trigger
            // an announce.
            _mdns.Start();

            try { _sd.Announce(_profile); } catch { /* best-effort */ }
        }
    }

    public void Stop(bool sendGoodbye)
    {
        lock (_gate)
        {
            // Null _profile BEFORE tearing down the sender so any currently-
            // queued NetworkInterfaceDiscovered handler short-circuits.
            _profile = null;
            if (_mdns is not null && _interfaceDiscovered is not null)
                _mdns.NetworkInterfaceDiscovered -= _interfaceDiscovered;
            _interfaceDiscovered = null;

            if (sendGoodbye)
            {
                try { _sd?.Unadvertise(); } catch { /* best-effort on shutdown */ }
            }
            try { _mdns?.Stop(); } catch { /* best-effort on shutdown */ }

            // Disposed after Unadvertise and Stop, because the goodbye needs a live sender.
            _sd?.Dispose();
            _mdns?.Dispose();
            _sd = null;
            _mdns = null;
        }
    }

    public void Dispose() => Stop(sendGoodbye: false);
}
