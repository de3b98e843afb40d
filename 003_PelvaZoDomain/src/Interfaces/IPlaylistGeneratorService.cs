using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Creates and refreshes generated playlists from configured smart-library rules.
/// Uses the Interface Segregation Principle (ISP) by exposing only generation operations.
/// </summary>
public interface IPlaylistGeneratorService
{
    /// <summary>
    /// Discovers, diversifies, and appends tracks for the specified smart playlist.
    /// </summary>
    /// <param name="playlistId">ID of the generated playlist to refresh.</param>
    /// <param name="progress">Optional progress reporting for planning and indexing.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>Number of tracks added to the playlist.</returns>
    Task<int> GenerateAsync(
        int playlistId,
        IProgress<PlaylistGenerationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool topUp = false);
}
