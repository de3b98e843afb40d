/*
 * Runs timed mDNS queries for DAAP and UPnP service instances and keeps the outcome as the current
 * server list. ScanNowAsync starts a multicast listener and queries each type in ServiceTypes.
 * ToServer turns the answers into servers, and after the scan duration the servers are published,
 * sorted by name, through DiscoveredServers and ServersChanged. StartAsync runs one scan, and
 * nothing listens between scans.
 */
using Makaretu.Dns;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Network;

/// <summary>
/// Finds music servers on the local network by their mDNS announcements: DAAP shares
/// (_daap._tcp) and UPnP media servers announced over mDNS (_upnp._tcp). A scan listens for a few
/// seconds; servers found earlier stay listed until the next scan replaces the list.
/// </summary>
public sealed class NetworkDiscoveryService : INetworkDiscoveryService
{
    /// <summary>
    /// ToServer matches instance names against this same table, so a type added here is both
    /// queried and recognised.
    /// </summary>
    private static readonly (string ServiceType, NetworkProtocol Protocol)[] ServiceTypes =
    [
        ("_daap._tcp", NetworkProtocol.Daap),
        ("_upnp._tcp", NetworkProtocol.Upnp)
    ];

    private static readonly TimeSpan ScanDuration = TimeSpan.FromSeconds(3);
    private IReadOnlyList<DiscoveredServer> _servers = [];

    public IReadOnlyList<DiscoveredServer> DiscoveredServers => _servers;

    public event Action<IReadOnlyList<DiscoveredServer>>? ServersChanged;

    public bool IsScanning { get; private set; }

    public async Task StartAsync(CancellationToken ct = default) => await ScanNowAsync(ct);

    public Task StopAsync(CancellationToken ct = default) => Task.CompletedTask;

    public async Task<IReadOnlyList<DiscoveredServer>> ScanNowAsync(CancellationToken ct = default)
    {
        IsScanning = true;
        // Keyed by instance name ignoring case, so a server announced repeatedly, or answering
        // both queries, is kept once with its latest data.
        var found = new Dictionary<string, DiscoveredServer>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var multicast = new MulticastService();
            using var discovery = new ServiceDiscovery(multicast);
            discovery.ServiceInstanceDiscovered += (_, args) =>
            {
                // The final read of found takes the same lock.
                if (ToServer(args) is { } server)
                    lock (found) found[server.Id] = server;
            };
            multicast.Start();
            foreach (var (serviceType, _) in ServiceTypes)
                discovery.QueryServiceInstances(new DomainName(serviceType));
            // If ct is cancelled the delay throws: the using blocks stop and dispose the listener,
            // IsScanning goes back to false, and the previous list stays with no ServersChanged
            // event.
            await Task.Delay(ScanDuration, ct);
            multicast.Stop();
        }
        finally
        {
            IsScanning = false;
        }

        lock (found) _servers = found.Values.OrderBy(s => s.Name).ToList();
        ServersChanged?.Invoke(_servers);
        return _servers;
    }

    /// <summary>
    /// Rejects an instance whose name has no known service type or whose message lacks its SRV
    /// record; "Den._daap._tcp.local." becomes name "Den" with protocol Daap.
    /// </summary>
    private static DiscoveredServer? ToServer(ServiceInstanceDiscoveryEventArgs args)
    {
        var instance = args.ServiceInstanceName.ToString().TrimEnd('.');
        var (serviceType, protocol) = ServiceTypes.FirstOrDefault(t => instance.Contains("." + t.ServiceType + ".", StringComparison.OrdinalIgnoreCase));
        if (serviceType is null)
            return null;
        var records = args.Message.Answers.Concat(args.Message.AdditionalRecords).ToArray();
        var srv = records.OfType<SRVRecord>().FirstOrDefault(r =>
            string.Equals(r.Name.ToString().TrimEnd('.'), instance, StringComparison.OrdinalIgnoreCase));
        if (srv is null)
            return null;
        var target = srv.Target.ToString().TrimEnd('.');
        // The first address record for the SRV target gives the host; without one the target host
        // name is used.
        var host = records.OfType<AddressRecord>()
            .Where(r => string.Equals(r.Name.ToString().TrimEnd('.'), target, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Address.ToString())
            .FirstOrDefault() ?? target;
        return new DiscoveredServer
        {
            Id = instance,
            Name = args.ServiceInstanceName.Labels[0],
            Host = host,
            Port = srv.Port,
            Protocol = protocol,
            ServiceType = serviceType
        };
    }

    /// <summary>
    /// Nothing to release: each scan disposes its own listener.
    /// </summary>
    public void Dispose()
    {
    }
}
