namespace PelvaZo.Domain.Models;

/// <summary>
/// What a preview found, handed back unchanged to CommitPlaylistImportAsync: the playlist and the
/// options it was previewed with.
/// </summary>
public sealed class SpotifyImportPreviewResult
{
    public required SpotifyPlaylistInfo Playlist { get; init; }
    public required SpotifyImportOptions Options { get; init; }
}
