/*
 * Builds filter facets and genre track lists over the track library, with each call opening and
 * disposing its own database context from the factory. GetFacetGroupsAsync turns the filter and
 * text query into an ID query that has not run yet, runs three grouped counts against it, sends
 * genre and mood keys through normalization and semantic append steps, and maps the results into
 * facet groups. GetTracksByGenreAsync returns local tracks tagged with an exact genre.
 */
using System.Linq.Expressions;
using PelvaZo.Data;
using PelvaZo.Data.Repositories;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.LibraryBrowsing;

/// <summary>
/// Production implementation of <see cref="ILibraryBrowseService"/>. Each method
/// creates its own <see cref="PelvaZoDbContext"/> to avoid shared-context
/// thread-safety issues.
/// </summary>
/// <inheritdoc />
public partial class LibraryBrowseService : ILibraryBrowseService
{
    /// <inheritdoc />
    /// <summary>
    /// Computes filter facet counts scoped to the current search query.
    /// Genre, Mood and Decade each come from a single grouped DB query.
    /// </summary>
    public async Task<IReadOnlyList<FacetGroup>> GetFacetGroupsAsync(
        LibraryFilter? currentFilter = null,
        string? query = null,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var filtered = db.Tracks.AsQueryable();
        if (currentFilter != null)
            filtered = ApplyFilter(filtered, currentFilter);

        var filteredWithQuery = ApplyTextQuery(filtered, query);
        // Nothing runs here; each grouped query below embeds this ID query as a Contains subquery,
        // so counts reflect both the filter and the text query.
        var filteredTrackIds = filteredWithQuery.Select(t => t.Id);

        // The semantic append steps get the IDs without the text query, along with the query
        // string itself.
        var filteredIds = filtered.Select(t => t.Id);

        // Only the 50 genres with the most tagged tracks are kept; moods below keep their top 30.
        var genres = await db.TrackGenres
            .Where(g => filteredTrackIds.Contains(g.TrackId))
            .GroupBy(g => g.Genre)
            .Select(g => new { Key = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count)
            .Take(50)
            .ToListAsync(cancellationToken);

        var moods = await db.TrackMoods
            .Where(m => filteredTrackIds.Contains(m.TrackId))
            .GroupBy(m => m.Mood)
            .Select(m => new { Key = m.Key, Count = m.Count() })
            .OrderByDescending(m => m.Count)
            .Take(30)
            .ToListAsync(cancellationToken);

        // Tracks with no year are skipped. A 1987 track maps to 1987 / 10 * 10 = 1980, keyed
        // "1980s", and keys are sorted as strings.
        var decades = await db.Tracks
            .Where(t => filteredTrackIds.Contains(t.Id) && t.Year.HasValue)
            .GroupBy(t => (t.Year!.Value / 10) * 10)
            .Select(g => new { Key = g.Key.ToString() + "s", Count = g.Count() })
            .OrderBy(g => g.Key)
            .ToListAsync(cancellationToken);

        var genreValues = BuildNormalizedFacetResults(
            genres.Select(r => r.Key),
            "genre",
            null);

        var moodValues = BuildNormalizedFacetResults(
            moods.Select(r => r.Key),
            "mood",
            null);

        var genreResults = await AppendSemanticGenreFacetResultsAsync(db, genreValues, filteredIds, query, cancellationToken);
        var moodResults = await AppendSemanticMoodFacetResultsAsync(db, moodValues, filteredIds, query, cancellationToken);

        var groups = new List<FacetGroup>
        {
            new("Genre", genreResults.Select(MapFacetValue).ToList()),
            new("Mood", moodResults.Select(MapFacetValue).ToList()),
            new("Decade", decades.Select(d => new FacetValue(d.Key, d.Count)).ToList()),
        };

        // Groups with no values are dropped, so the list can hold from zero to three groups.
        return groups.Where(g => g.Values.Count > 0).ToList();
    }

    /// <inheritdoc />
    /// <summary>
    /// Returns tracks tagged with the given genre.
    /// </summary>
    public async Task<IReadOnlyList<Track>> GetTracksByGenreAsync(
        string genre,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var genreTrackIds = db.TrackGenres
             .Where(g => g.Genre == genre)
             .Select(g => g.TrackId);

       // Remote tracks are excluded, most-played tracks come first, and ties go to the latest
       // UpdatedAt.
       return await db.Tracks
            .Where(t => genreTrackIds.Contains(t.Id) && !t.IsRemote)
            .OrderByDescending(t => t.PlayCount)
            .ThenByDescending(t => t.UpdatedAt)
            .ToListAsync(cancellationToken);
    }
}
