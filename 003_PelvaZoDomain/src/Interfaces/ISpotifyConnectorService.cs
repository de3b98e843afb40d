/*
 * Contract for connecting a Spotify account, listing the user's playlists, and importing or
 * resyncing them into local playlists. An import runs either in one call or in two steps: preview
 * first, then commit that preview with optional per-track decisions. Preview, import and resync
 * can report SpotifyImportProgress values through an optional IProgress.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface ISpotifyConnectorService
{
    Task<bool> IsConnectedAsync(CancellationToken cancellationToken = default);
    Task<SpotifyAuthResult> AuthorizeAsync(string clientId, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task<string?> GetConnectedUserNameAsync(CancellationToken cancellationToken = default);
    Task<List<SpotifyPlaylistInfo>> GetUserPlaylistsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned preview is the input that CommitPlaylistImportAsync takes; nothing in this
    /// signature commits by itself.
    /// </summary>
    Task<SpotifyImportPreviewResult> PreviewPlaylistImportAsync(
        SpotifyPlaylistInfo playlist,
        SpotifyImportOptions options,
        IProgress<SpotifyImportProgress>? progress = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Passing null decisions is allowed; the decision type's own comment says tracks needing
    /// manual review are then skipped.
    /// </summary>
    Task<SpotifyImportResult> CommitPlaylistImportAsync(
        SpotifyImportPreviewResult preview,
        IReadOnlyCollection<SpotifyTrackImportDecision>? decisions = null,
        CancellationToken cancellationToken = default);
    Task<SpotifyImportResult> ImportPlaylistAsync(
        SpotifyPlaylistInfo playlist,
        SpotifyImportOptions options,
        IProgress<SpotifyImportProgress>? progress = null,
        CancellationToken cancellationToken = default);
    Task<SpotifyPlaylistResyncResult> ResyncPlaylistAsync(
        int playlistId,
        SpotifyImportOptions options,
        IProgress<SpotifyImportProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public sealed class SpotifyImportProgress
{
    /// <summary>
    /// A null stage is stored as an empty string, so Stage is never null; current and total are
    /// stored as given, with no range check.
    /// </summary>
    public SpotifyImportProgress(int current, int total, string stage)
    {
        Current = current;
        Total = total;
        Stage = stage ?? string.Empty;
    }

    public int Current { get; }
    public int Total { get; }
    public string Stage { get; }
}
