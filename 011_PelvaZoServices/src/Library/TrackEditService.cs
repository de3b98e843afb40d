/*
 * Applies a user's metadata edits to a tracked Track and saves them. Then, if asked, it calls the
 * tag writer so the file gets the same values. The library save always happens first, so a failed
 * file write still leaves the database changed, and the result carries the track either way.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Library;

/// <summary>
/// Saves a user's edits of a track's metadata to the library, and to the file's tags when asked.
/// A null field is left as it is; an empty text or <see cref="TrackEditDto.ClearInt"/> clears
/// it. Genres come as the full comma-separated list and replace the track's genres.
/// </summary>
public sealed class TrackEditService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    ITagWritingService? tagWriter = null) : ITrackEditService
{
    /// <summary>
    /// This is the Source value stamped on genres the user adds through an edit.
    /// </summary>
    private const string UserSource = "user";

    public async Task<TrackEditResult> UpdateTrackAsync(
        int trackId, TrackEditDto edits, bool writeToFile, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        var track = await db.Tracks.Include(t => t.Genres).FirstOrDefaultAsync(t => t.Id == trackId, ct);
        if (track is null) return new(false, "The track is not in the library.");

        // Text trims the value and turns a blank into null. "  Abbey  " is stored as "Abbey", and
        // "   " clears the field.
        if (edits.Title is not null) track.Title = Text(edits.Title);
        if (edits.Artist is not null) track.Artist = Text(edits.Artist);
        if (edits.Album is not null) track.Album = Text(edits.Album);
        if (edits.AlbumArtist is not null) track.AlbumArtist = Text(edits.AlbumArtist);
        if (edits.UserNotes is not null) track.UserNotes = Text(edits.UserNotes);
        // Number turns only ClearInt into null. Any other value is stored exactly as given, with
        // no range check.
        if (edits.Year is { } year) track.Year = Number(year);
        if (edits.TrackNumber is { } number) track.TrackNumber = Number(number);
        if (edits.DiscNumber is { } disc) track.DiscNumber = Number(disc);
        if (edits.Bpm is { } bpm) track.Bpm = Number(bpm);
        if (edits.Genres is not null) ReplaceGenres(track, edits.Genres);
        // UpdatedAt is stamped even when every edit field was null.
        track.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);

        if (writeToFile)
        {
            // The track is already saved by this point, so false here means "library yes, file
            // no".
            if (tagWriter is null) return new(false, "Tags can't be written to files here.", track);
            var written = await tagWriter.WriteTagsAsync(trackId, ct);
            if (!written.Success) return new(false, $"Saved to the library, but not to the file: {written.ErrorMessage}", track);
        }
        return new(true, null, track);
    }

    private static string? Text(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static int? Number(int value) => value == TrackEditDto.ClearInt ? null : value;

    private static void ReplaceGenres(Track track, string genres)
    {
        // Names are trimmed, blanks dropped, and case-insensitive duplicates reduced to their
        // first spelling. For example, "Pop, Rock, pop" becomes [Pop, Rock].
        var names = genres.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Existing genre rows whose names are still listed are reused with their own Source and
        // Confidence. If the track had "rock" and "Jazz" and the edit is "Pop, Rock", the result
        // is a new Pop (primary) plus the old "rock" row, keeping its lower-case name.
        var kept = track.Genres.Where(g => names.Contains(g.Genre, StringComparer.OrdinalIgnoreCase)).ToList();
        track.Genres.Clear();
        for (var i = 0; i < names.Count; i++)
        {
            var genre = kept.FirstOrDefault(g => string.Equals(g.Genre, names[i], StringComparison.OrdinalIgnoreCase))
                ?? new TrackGenre { Genre = names[i], Confidence = 100, Source = UserSource, CreatedAt = DateTime.UtcNow };
            // The first name in the user's list becomes the only primary genre.
            genre.IsPrimary = i == 0;
            track.Genres.Add(genre);
        }
    }
}
