/*
 * Finds tracks tagged with a given genre or mood, matching the tag text case-insensitively. Each
 * method pulls every tag row's track ID and text into memory, filters them with an ordinal
 * ignore-case comparison, then feeds the distinct IDs into the shared unfiltered browse base query
 * with processing status included.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.LibraryBrowsing;

public partial class LibraryBrowseService : ILibraryBrowseService
{
    /// <summary>
    /// If no tag row matches, the ID list is empty, so Contains matches nothing and an empty list
    /// comes back. Results sort by artist, then album, then track number, with a missing number
    /// sorting as 0.
    /// </summary>
    public async Task<IReadOnlyList<Track>> GetTracksByGenreAsync(string genre, CancellationToken cancellationToken = default)
    {
        // Each call gets its own context, disposed on return after ToListAsync has materialized
        // the results.
        using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Get track IDs that have this genre (case-insensitive)
        var matchingTrackIds = (await context.TrackGenres
            .Select(g => new { g.TrackId, g.Genre })
            .ToListAsync(cancellationToken))
            .Where(g => string.Equals(g.Genre, genre, StringComparison.OrdinalIgnoreCase))
            .Select(g => g.TrackId)
            .Distinct()
            .ToList();

        // Filter tracks in database query
        return await CreateBrowseBaseQuery(context, TrackQueryFilter.None, null)
            .Include(t => t.ProcessingStatus)
            .Where(t => matchingTrackIds.Contains(t.Id))
            .OrderBy(t => t.Artist).ThenBy(t => t.Album).ThenBy(t => t.TrackNumber ?? 0)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Mirrors the genre lookup over TrackMoods, so "Calm" matches stored "calm" and "CALM".
    /// </summary>
    public async Task<IReadOnlyList<Track>> GetTracksByMoodAsync(string mood, CancellationToken cancellationToken = default)
    {
        using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Get track IDs that have this mood (case-insensitive)
        var matchingTrackIds = (await context.TrackMoods
            .Select(m => new { m.TrackId, m.Mood })
            .ToListAsync(cancellationToken))
            .Where(m => string.Equals(m.Mood, mood, StringComparison.OrdinalIgnoreCase))
            .Select(m => m.TrackId)
            .Distinct()
            .ToList();

        // Filter tracks in database query
        return await CreateBrowseBaseQuery(context, TrackQueryFilter.None, null)
            .Include(t => t.ProcessingStatus)
            .Where(t => matchingTrackIds.Contains(t.Id))
            .OrderBy(t => t.Artist).ThenBy(t => t.Album).ThenBy(t => t.TrackNumber ?? 0)
            .ToListAsync(cancellationToken);
    }
}
