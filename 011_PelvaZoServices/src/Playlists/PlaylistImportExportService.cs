/*
 * Exports a playlist as M3U or PLS and imports such a file as a new playlist. Export loads the
 * playlist's tracks through the playlist service and hands the writer a callback that renders
 * them. Import keeps each format's entry lines, turns them into full paths and matches them
 * against library track paths. It then creates a static playlist named after the file and appends
 * the matches in file order.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists;

/// <summary>
/// Writes a local playlist as an M3U or PLS file, and reads such a file back into a new playlist of
/// the library tracks whose paths it lists (lines naming no library track are skipped).
/// </summary>
public sealed class PlaylistImportExportService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IPlaylistService playlists,
    IPlaylistExportFileWriter writer) : IPlaylistImportExportService
{
    public Task ExportToM3UAsync(int playlistId, string filePath, CancellationToken cancellationToken = default) =>
        ExportAsync(playlistId, PlaylistExportFormat.M3u, filePath, cancellationToken);

    public Task ExportToPLSAsync(int playlistId, string filePath, CancellationToken cancellationToken = default) =>
        ExportAsync(playlistId, PlaylistExportFormat.Pls, filePath, cancellationToken);

    /// <summary>
    /// M3U keeps every non-blank line that is not a '#' comment or directive. The file is read
    /// lazily, when ImportAsync lists the entries.
    /// </summary>
    public Task<Playlist> ImportFromM3UAsync(string filePath, CancellationToken cancellationToken = default) =>
        ImportAsync(filePath, File.ReadLines(filePath)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#')), cancellationToken);

    /// <summary>
    /// PLS keeps only lines like "File1=song.mp3", taking the trimmed text after the first '=',
    /// here "song.mp3"; Title and Length lines are dropped.
    /// </summary>
    public Task<Playlist> ImportFromPLSAsync(string filePath, CancellationToken cancellationToken = default) =>
        ImportAsync(filePath, File.ReadLines(filePath)
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("File", StringComparison.OrdinalIgnoreCase) && l.Contains('='))
            .Select(l => l[(l.IndexOf('=') + 1)..].Trim()), cancellationToken);

    private async Task ExportAsync(int playlistId, PlaylistExportFormat format, string filePath, CancellationToken cancellationToken)
    {
        var tracks = (await playlists.GetPlaylistTracksAsync(playlistId, cancellationToken))
            .Select(pt => new PlaylistExportTrack(pt.TrackId, pt.Track.FilePath, pt.Track.Artist, pt.Track.Title, pt.Track.DurationMs))
            .ToList();
        // Entries are rendered with absolute paths.
        await writer.WriteAsync(
            filePath,
            (destination, _) => Task.FromResult(PlaylistExportRenderer.Render(tracks, format, destination, relativePaths: false)),
            ct: cancellationToken);
    }

    /// <summary>Relative entries are taken from the playlist file's folder.</summary>
    private async Task<Playlist> ImportAsync(string filePath, IEnumerable<string> entries, CancellationToken cancellationToken)
    {
        // Taking the full path first gives a bare file name a folder too.
        var folder = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? string.Empty;
        // For example, folder /music/lists and entry ../a.mp3 give /music/a.mp3.
        var paths = entries.Select(e => Path.GetFullPath(Path.IsPathRooted(e) ? e : Path.Combine(folder, e))).ToList();

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var idsByPath = await db.Tracks.AsNoTracking().Where(t => paths.Contains(t.FilePath))
            .ToDictionaryAsync(t => t.FilePath, t => t.Id, cancellationToken);

        // The playlist is created even when no entry matches a library track.
        var playlist = await playlists.CreatePlaylistAsync(Path.GetFileNameWithoutExtension(filePath), cancellationToken: cancellationToken);
        // An entry listed twice is added once, because AddTracksAsync skips tracks already in the
        // playlist.
        await playlists.AddTracksAsync(playlist.Id, paths.Where(idsByPath.ContainsKey).Select(p => idsByPath[p]), cancellationToken);
        return playlist;
    }
}
