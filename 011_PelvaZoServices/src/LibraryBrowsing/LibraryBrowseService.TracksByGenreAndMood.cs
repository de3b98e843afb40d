/*
 * Finds tracks by genre or mood tag. Each method opens its own context, loads every tag pair into
 * memory and matches the tag ignoring case, then fetches the matching tracks with their processing
 * status, sorted by artist, album and track number.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.LibraryBrowsing;

public partial class LibraryBrowseService : ILibraryBrowseService
{
    public async Task<IReadOnlyList<Track>> GetTracksByGenreAsync(
        string genre,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // All pairs are loaded unfiltered, so the case-insensitive match below runs in memory
        // rather than in the database.
        var matchingPairs = await context.TrackGenres
            .Select(g => new { g.TrackId, g.Genre })
            .ToListAsync(cancellationToken);

        // Ordinal ignore-case makes "Rock" match "ROCK", and Distinct keeps each track id once.
        var matchingTrackIds = matchingPairs
            .Where(g => string.Equals(g.Genre, genre, StringComparison.OrdinalIgnoreCase))
            .Select(g => g.TrackId)
            .Distinct()
            .ToList();

        // The id list acts as a membership filter, so an empty list gives an empty result. A
        // missing track number sorts as 0, before track 1.
        return await CreateBrowseBaseQuery(context, TrackQueryFilter.None, null)
            .Include(t => t.ProcessingStatus)
            .Where(t => matchingTrackIds.Contains(t.Id))
            .OrderBy(t => t.Artist)
            .ThenBy(t => t.Album)
            .ThenBy(t => t.TrackNumber ?? 0)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<Track>> GetTracksByMoodAsync(
        string mood,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var matchingPairs = await context.TrackMoods
            .Select(m => new { m.TrackId, m.Mood })
            .ToListAsync(cancellationToken);

        // The same matching as for genres, applied to mood tags.
        var matchingTrackIds = matchingPairs
            .Where(m => string.Equals(m.Mood, mood, StringComparison.OrdinalIgnoreCase))
            .Select(m => m.TrackId)
            .Distinct()
            .ToList();

        return await CreateBrowseBaseQuery(context, TrackQueryFilter.None, null)
            .Include(t => t.ProcessingStatus)
            .Where(t => matchingTrackIds.Contains(t.Id))
            .OrderBy(t => t.Artist)
            .ThenBy(t => t.Album)
            .ThenBy(t => t.TrackNumber ?? 0)
            .ToListAsync(cancellationToken);
    }
}
