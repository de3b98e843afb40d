using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Core abstraction for LAN library discovery via UDP broadcast.
/// </summary>
public interface INetworkDiscoveryService : IDisposable
{
    /// <summary>
    /// Currently available servers. Thread-safe snapshot.
    /// </summary>
    IReadOnlyList<DiscoveredServer> DiscoveredServers { get; }

    /// <summary>
    /// Raised when the set of discovered servers changes.
    /// </summary>
    event Action<IReadOnlyList<DiscoveredServer>>? ServersChanged;

    /// <summary>
    /// True while actively scanning. Used by UI to show loading state.
    /// </summary>
    bool IsScanning { get; }

    /// <summary>
    /// Begins periodic UDP discovery broadcast and listening.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>
    /// Stops discovery and releases resources.
    /// </summary>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>
    /// Performs a single immediate discovery sweep instead of waiting for the next broadcast interval.
    /// </summary>
    Task<IReadOnlyList<DiscoveredServer>> ScanNowAsync(CancellationToken ct = default);
}
