namespace PelvaZo.Remote.Client;

/// <summary>
/// Seam for server discovery so a probe can be swapped out.
/// </summary>
internal interface IServerDiscoveryProbe
{
    /// <summary>
    /// The callback may run once per server found while the probe lasts.
    /// </summary>
    Task ProbeAsync(
        TimeSpan duration,
        Action<DiscoveredServer> onServer,
        CancellationToken cancellationToken);
}
