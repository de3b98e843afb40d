using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Interface for playlist CRUD and track management operations.
/// Follows the Interface Segregation Principle (ISP) by exposing only playlist management operations.
/// </summary>
public interface IPlaylistService
{
    /// <summary>
    /// Returns all playlists with full CRUD and track ordering operations.
    /// </summary>
    Task<List<Playlist>> GetAllPlaylistsAsync(CancellationToken cancellationToken = default);

    Task<Playlist?> GetPlaylistByIdAsync(int playlistId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the most recent generation runs, 5 by default.
    /// </summary>
    Task<List<PlaylistGenerationHistory>> GetGenerationHistoryAsync(
        int playlistId,
        int limit = 5,
        CancellationToken cancellationToken = default);

    Task<Playlist> CreatePlaylistAsync(string name, string? description = null, CancellationToken cancellationToken = default);

    Task DeletePlaylistAsync(int playlistId, CancellationToken cancellationToken = default);

    Task RenamePlaylistAsync(int playlistId, string name, string? description = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces a playlist description while preserving its name and track order.
    /// </summary>
    Task UpdateDescriptionAsync(int playlistId, string? description, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies the latest generated summary into the playlist's explicit description.
    /// </summary>
    Task PromoteGeneratedDescriptionAsync(int playlistId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the content left by generation from the playlist.
    /// </summary>
    Task ClearGeneratedCurationAsync(int playlistId, CancellationToken cancellationToken = default);

    Task<List<PlaylistTrack>> GetPlaylistTracksAsync(int playlistId, CancellationToken cancellationToken = default);

    Task AddTrackAsync(int playlistId, int trackId, CancellationToken cancellationToken = default);

    Task AddTracksAsync(int playlistId, IEnumerable<int> trackIds, CancellationToken cancellationToken = default);

    Task RemoveTrackAsync(int playlistId, int trackId, CancellationToken cancellationToken = default);

    Task RemoveTracksAsync(int playlistId, IReadOnlyCollection<int> trackIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves one track to the given zero-based position.
    /// </summary>
    Task MoveTrackAsync(int playlistId, int trackId, int newPosition, CancellationToken cancellationToken = default);

    /// <summary>
    /// The sign of direction gives the move direction for all the selected tracks.
    /// </summary>
    Task MoveTracksAsync(int playlistId, IReadOnlyCollection<int> trackIds, int direction, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves where playback stopped in the playlist so it can resume there.
    /// </summary>
    Task SavePlaybackPositionAsync(int playlistId, int trackIndex, int positionMs, CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts exclude rules that block tracks already present in the playlist.
    /// </summary>
    Task<int> GetExcludedTrackCountAsync(int playlistId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Permanently deletes every exclude rule that blocks tracks already present in the playlist.
    /// </summary>
    Task ClearExcludedTracksAsync(int playlistId, CancellationToken cancellationToken = default);
}
