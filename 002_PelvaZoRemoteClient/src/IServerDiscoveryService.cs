namespace PelvaZo.Remote.Client;

public interface IServerDiscoveryService
{
    /// <summary>
    /// Scan the LAN for servers and return the ones found within
    /// <paramref name="scanDuration"/> or until <paramref name="cancellationToken"/>
    /// fires.
    /// </summary>
    Task<IReadOnlyList<DiscoveredServer>> DiscoverAsync(
        TimeSpan scanDuration,
        CancellationToken cancellationToken = default);
}
