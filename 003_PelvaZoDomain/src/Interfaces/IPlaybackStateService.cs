using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Interface for persisting and restoring the complete playback state across application restarts.
/// Follows the Interface Segregation Principle (ISP) by exposing only playback state operations.
/// </summary>
public interface IPlaybackStateService
{
    /// <summary>
    /// Saves the current playback state to persistent storage.
    /// </summary>
    /// <param name="state">The playback state to save.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    Task SaveStateAsync(PlaybackState state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads the last saved playback state from persistent storage.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>The last saved playback state, or null if no state exists.</returns>
    Task<PlaybackState?> LoadStateAsync(CancellationToken cancellationToken = default);
}
