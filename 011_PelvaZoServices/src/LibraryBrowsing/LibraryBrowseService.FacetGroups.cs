/*
 * Builds the Genre, Mood and Decade facet groups for browsing, with counts. It narrows tracks by
 * the current filter and then by the text query, and counts genre tags, mood tags and release
 * decades among the matching tracks. Genre and mood counts are normalized, then semantic results
 * are appended using the tracks that match the filter alone. Groups that end up with no values are
 * dropped.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace PelvaZo.Services.LibraryBrowsing;

public partial class LibraryBrowseService : ILibraryBrowseService
{
    public async Task<IReadOnlyList<FacetGroup>> GetFacetGroupsAsync(
        LibraryFilter currentFilter, string? query, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // With a null currentFilter, facets are counted over the whole browse base query.
        var trackQuery = CreateBrowseBaseQuery(context, TrackQueryFilter.None, null);
        if (currentFilter != null)
            trackQuery = ApplyFilter(trackQuery, currentFilter);

        var filteredTrackQuery = ApplyTextQuery(trackQuery, query);
        // These id queries are not run here; each count query below uses them inside its own
        // Contains.
        var filteredTrackIds = filteredTrackQuery.Select(t => t.Id);
        // Ignores the text query, so the semantic appends start from the filter-only track set and
        // get the query text separately.
        var baseTrackIds = trackQuery.Select(t => t.Id);

        // Keeps only the 50 most frequent genres. Moods are capped at 30 below.
        var genreCounts = await context.TrackGenres
            .Where(g => filteredTrackIds.Contains(g.TrackId))
            .GroupBy(g => g.Genre)
            .Select(g => new { g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count)
            .Take(50)
            .ToListAsync(cancellationToken);

        var moodCounts = await context.TrackMoods
            .Where(m => filteredTrackIds.Contains(m.TrackId))
            .GroupBy(m => m.Mood)
            .Select(m => new { m.Key, Count = m.Count() })
            .OrderByDescending(m => m.Count)
            .Take(30)
            .ToListAsync(cancellationToken);

        // Integer division sets the decade, e.g. 1987 / 10 = 198, times 10 = 1980, giving "1980s".
        // Tracks without a year are left out.
        var decadeCounts = await context.Tracks
            .Where(t => filteredTrackIds.Contains(t.Id) && t.Year.HasValue)
            .GroupBy(t => (t.Year!.Value / 10) * 10)
            .Select(g => new { Key = g.Key.ToString() + "s", Count = g.Count() })
            .OrderBy(g => g.Key)
            .ToListAsync(cancellationToken);

        // Keys and counts go on in descending count order.
        IReadOnlyList<FacetBrowseResult> genreResults = BuildNormalizedFacetResults(
            genreCounts.Select(r => (r.Key, r.Count)),
            "genre");

        IReadOnlyList<FacetBrowseResult> moodResults = BuildNormalizedFacetResults(
            moodCounts.Select(r => (r.Key, r.Count)),
            "mood");

        genreResults = await AppendSemanticGenreFacetResultsAsync(
            context,
            genreResults,
            baseTrackIds,
            query,
            cancellationToken);

        moodResults = await AppendSemanticMoodFacetResultsAsync(
            context,
            moodResults,
            baseTrackIds,
            query,
            cancellationToken);

        var groups = new List<FacetGroup>
        {
            new FacetGroup("Genre", genreResults.Select(MapFacetValue).ToList()),
            new FacetGroup("Mood", moodResults.Select(MapFacetValue).ToList()),
            new FacetGroup("Decade", decadeCounts.Select(r => new FacetValue(r.Key, r.Count)).ToList()),
        };

        // For example, if no matching track has a year, the Decade group is omitted.
        return groups.Where(g => g.Values.Count > 0).ToList();
    }
}
