/*
 * Runs one probe for the requested scan duration and reduces its callbacks to a list of unexpired
 * servers, one per instance id, sorted by display name. When a connectivity service is supplied,
 * the scan runs inside a ConnectivityOperationScope whose token goes to the probe and whose
 * availability is checked before and after scanning, and also before any cancellation is rethrown.
 * The public constructors use the mDNS probe with the system clock; the internal one accepts any
 * probe and clock.
 */
using System.Linq;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Remote.Client;

/// <summary>
/// Actively scans for announced PelvaZo Remote servers on the local network.
/// </summary>
public sealed class ServerDiscoveryService : IServerDiscoveryService
{
    private readonly IServerDiscoveryProbe _probe;
    private readonly TimeProvider _timeProvider;
    private readonly IConnectivityService? _connectivity;

    public ServerDiscoveryService()
        : this(new MdnsServerDiscoveryProbe(TimeProvider.System), TimeProvider.System)
    {
    }

    public ServerDiscoveryService(IConnectivityService connectivity)
        : this(new MdnsServerDiscoveryProbe(TimeProvider.System), TimeProvider.System, connectivity)
    {
    }

    internal ServerDiscoveryService(
        IServerDiscoveryProbe probe,
        TimeProvider timeProvider,
        IConnectivityService? connectivity = null)
    {
        _probe = probe;
        _timeProvider = timeProvider;
        _connectivity = connectivity;
    }

    public async Task<IReadOnlyList<DiscoveredServer>> DiscoverAsync(TimeSpan scanDuration, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The scope is null without a connectivity service and is disposed when the method
        // returns.
        using var operationScope = _connectivity is null ? null : new ConnectivityOperationScope(_connectivity, cancellationToken);
        operationScope?.ThrowIfUnavailable();
        var servers = new Dictionary<string, DiscoveredServer>(StringComparer.OrdinalIgnoreCase);
        var gate = new object();

        try
        {
            await _probe.ProbeAsync(scanDuration, server =>
            {
                // The lock guards the dictionary in case the probe invokes the callback from more
                // than one thread.
                lock (gate)
                {
                    // Instance ids are compared ignoring case; an announcement replaces the stored
                    // one when it is as recent or newer, so the last equal-time announcement wins.
                    if (!servers.TryGetValue(server.InstanceId, out var existing) || server.LastSeenUtc >= existing.LastSeenUtc)
                    {
                        servers[server.InstanceId] = server;
                    }
                }
            }, operationScope?.Token ?? cancellationToken).ConfigureAwait(false);
            operationScope?.ThrowIfUnavailable();
        }
        catch (OperationCanceledException) when (operationScope is not null)
        {
            // The availability check runs first so that it can replace the cancellation with its
            // own exception; otherwise the original cancellation is rethrown.
            operationScope.ThrowIfUnavailable();
            throw;
        }
        // Expiry is judged when the scan ends, so a server seen at t=0 with a 5 s TTL is left out
        // of a 10 s scan.
        var now = _timeProvider.GetUtcNow();
        lock (gate)
        {
            return servers.Values
                .Where(server => server.ExpiresAtUtc > now)
                .OrderBy(server => server.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
