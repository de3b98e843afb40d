/*
 * Keeps the file tags of library tracks in step with the database. Every public method first
 * resolves the track's file path through its own short-lived context, then hands WriteAsync an
 * edit callback. WriteAsync opens the file with TagLib on a pool thread, lets the callback change
 * the tag or decline with a reason, and saves only when nothing was declined. The artist methods
 * form a two-step exchange: ReadArtistTagsAsync returns the path and current values, and
 * WriteArtistTagsAsync refuses to write unless both still match. File errors come back as failure
 * results rather than exceptions.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Library;

/// <summary>
/// Writes a track's library values into its file's tags through TagLibSharp: the fields the
/// library scan reads (title, artists, album, album artists, year, track and disc numbers, BPM,
/// genres, ReplayGain), so a later scan reads back what the library holds. Artist names as the
/// scan joins them ("A; B") are written as separate performers.
/// </summary>
public sealed class TagWritingService(IDbContextFactory<PelvaZoDbContext> contextFactory) : ITagWritingService
{
    /// <summary>
    /// Splitting on this exact string turns "A; B" into two performers. "A;B", which has no space,
    /// stays one performer.
    /// </summary>
    private const string PerformerSeparator = "; ";

    public async Task<ArtistTagReadResult> ReadArtistTagsAsync(int trackId, CancellationToken ct = default)
    {
        var path = await FilePathAsync(trackId, ct);
        var empty = new ArtistTagValues([], []);
        // An unknown track yields empty lists, an empty path and a message instead of an
        // exception.
        if (path is null) return new(trackId, string.Empty, empty, "The track is not in the library.");
        try
        {
            return new(trackId, path, await Task.Run(() => ReadArtists(path), ct));
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            return new(trackId, path, empty, ex.Message);
        }
    }

    public async Task<TagWriteResult> WriteArtistTagsAsync(
        int trackId, string expectedFilePath, ArtistTagValues expected, ArtistTagValues desired,
        bool updateArtist, bool updateAlbumArtist, CancellationToken ct = default)
    {
        var path = await FilePathAsync(trackId, ct);
        // The comparison is ordinal, so even a change only in letter case counts as a different
        // file and the write is refused.
        if (path is null || !string.Equals(path, expectedFilePath, StringComparison.Ordinal))
            return new(trackId, false, "The library file path changed since the tags were read.");
        // TagLib chooses the tag format from the extension, so a file without one is rejected
        // before it is opened.
        if (Path.GetExtension(path).Length == 0)
            return new(trackId, false, "The file has no extension, so its tag format is unknown.");
        return await WriteAsync(trackId, path, tag =>
        {
            // The consent covered the tags as they were read; anything written since is left alone.
            if (!Same(tag.Performers, expected.Artists) || !Same(tag.AlbumArtists, expected.AlbumArtists))
                return "The file's artist tags changed since they were read.";
            // Only the flagged lists are replaced. The spread copies the desired values into a
            // fresh array for the tag.
            if (updateArtist) tag.Performers = [.. desired.Artists];
            if (updateAlbumArtist) tag.AlbumArtists = [.. desired.AlbumArtists];
            return null;
        }, ct);
    }

    public async Task<TagWriteResult> WriteTagsAsync(int trackId, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        var track = await db.Tracks.AsNoTracking().Include(t => t.Genres).FirstOrDefaultAsync(t => t.Id == trackId, ct);
        if (track is null) return new(trackId, false, "The track is not in the library.");
        return await WriteAsync(trackId, track.FilePath, tag =>
        {
            // A blank library value never clears a tag; it only leaves the file's value alone. For
            // the numbers, a null or zero fails "> 0", so it is skipped too.
            if (Filled(track.Title)) tag.Title = track.Title;
            if (Filled(track.Artist)) tag.Performers = track.Artist!.Split(PerformerSeparator);
            if (Filled(track.Album)) tag.Album = track.Album;
            if (Filled(track.AlbumArtist)) tag.AlbumArtists = track.AlbumArtist!.Split(PerformerSeparator);
            if (track.Year > 0) tag.Year = (uint)track.Year.Value;
            if (track.TrackNumber > 0) tag.Track = (uint)track.TrackNumber.Value;
            if (track.DiscNumber > 0) tag.Disc = (uint)track.DiscNumber.Value;
            if (track.Bpm > 0) tag.BeatsPerMinute = (uint)track.Bpm.Value;
            // The primary genre goes first, then the rest by Id. For example, Id 3 Rock (primary),
            // Id 1 Pop and Id 2 Jazz are written as Rock, Pop, Jazz.
            if (track.Genres.Count > 0)
                tag.Genres = track.Genres.OrderByDescending(g => g.IsPrimary).ThenBy(g => g.Id).Select(g => g.Genre).ToArray();
            // Unlike the numbers above, a ReplayGain value of zero is still written; only null is
            // skipped.
            if (track.ReplayGainTrackGain is { } trackGain) tag.ReplayGainTrackGain = trackGain;
            if (track.ReplayGainTrackPeak is { } trackPeak) tag.ReplayGainTrackPeak = trackPeak;
            if (track.ReplayGainAlbumGain is { } albumGain) tag.ReplayGainAlbumGain = albumGain;
            if (track.ReplayGainAlbumPeak is { } albumPeak) tag.ReplayGainAlbumPeak = albumPeak;
            return null;
        }, ct);
    }

    public async Task<BulkTagWriteResult> WriteTagsBatchAsync(
        IEnumerable<int> trackIds, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var failures = new List<TagWriteResult>();
        var done = 0;
        foreach (var trackId in trackIds)
        {
            // Cancellation is checked between tracks and throws, so no result is returned for the
            // tracks already done. Progress counts failures as well. With 5 tracks and 2 failures,
            // the result is 3 succeeded and 2 failed.
            ct.ThrowIfCancellationRequested();
            if (await WriteTagsAsync(trackId, ct) is { Success: false } failed) failures.Add(failed);
            progress?.Report(++done);
        }
        return new(done - failures.Count, failures.Count, failures);
    }

    private async Task<string?> FilePathAsync(int trackId, CancellationToken ct)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        return await db.Tracks.Where(t => t.Id == trackId).Select(t => t.FilePath).FirstOrDefaultAsync(ct);
    }

    private static ArtistTagValues ReadArtists(string path)
    {
        using var file = TagLib.File.Create(path);
        return new(file.Tag.Performers, file.Tag.AlbumArtists);
    }

    /// <summary>
    /// Opens the file, lets <paramref name="edit"/> set the tags (or decline with a reason) and
    /// saves it; a missing, unreadable or unsupported file is reported, not thrown.
    /// </summary>
    private static async Task<TagWriteResult> WriteAsync(int trackId, string path, Func<TagLib.Tag, string?> edit, CancellationToken ct)
    {
        // A missing file is reported here before TagLib is asked to open it.
        if (!File.Exists(path)) return new(trackId, false, "The file does not exist: " + path);
        try
        {
            var declined = await Task.Run(() =>
            {
                using var file = TagLib.File.Create(path);
                if (edit(file.Tag) is { } reason) return reason;
                file.Save();
                return null;
            }, ct);
            return new(trackId, declined is null, declined);
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            return new(trackId, false, ex.Message);
        }
    }

    /// <summary>
    /// Only these exception types become failure results; any other exception reaches the caller.
    /// </summary>
    private static bool IsFileError(Exception ex) =>
        ex is TagLib.CorruptFileException or TagLib.UnsupportedFormatException or IOException or UnauthorizedAccessException;

    private static bool Filled(string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Order and case both matter: ["A","B"] and ["B","A"] are not the same.
    /// </summary>
    private static bool Same(IReadOnlyList<string> file, IReadOnlyList<string> expected) => file.SequenceEqual(expected);
}
