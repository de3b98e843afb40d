/*
 * Contract for network state: actual availability, a forced offline switch and the combined
 * effective state, with a bool change event and an async initialise step.
 */
namespace PelvaZo.Domain.Interfaces;

public interface IConnectivityService : IDisposable
{
    bool   IsNetworkAvailable    { get; }
    bool   IsOfflineModeForced   { get; }
    bool   IsEffectivelyOnline   { get; }

    event Action<bool>? EffectiveConnectivityChanged;
    Task SetForcedOfflineModeAsync(bool forced, CancellationToken ct = default);
    Task InitializeAsync(CancellationToken ct = default);
}
