/*
 * Reads tracks and album summaries from the database for library browsing. Each method opens its
 * own context from the factory and materializes its results before that context is disposed. The
 * paged track list applies the browse filter, a text query and a sort, then counts the rows and
 * takes one page. The album list layers three searches: direct text matches, a fuzzy title match
 * when those are few, and semantic track matches rolled up into albums and appended last. Track
 * search compares the query against whole field values.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.LibraryBrowsing;

/// <summary>
/// Provides library browsing and search operations.
/// </summary>
/// <param name="contextFactory">The database context factory.</param>
/// <param name="semanticTrackSearchService">The semantic track search service.</param>
public partial class LibraryBrowseService(IDbContextFactory<PelvaZoDbContext> contextFactory, ISemanticTrackSearchService semanticTrackSearchService) : ILibraryBrowseService
{
    /// <inheritdoc />
    public async Task<PagedTracksResult> GetTracksPagedAsync(int page, int pageSize, string? query = null, TrackQueryFilter filter = TrackQueryFilter.None, string? albumArtist = null, TrackSortColumn sortColumn = TrackSortColumn.Artist, TrackSortDirection sortDirection = TrackSortDirection.Ascending, CancellationToken cancellationToken = default)
    {
        // The context lives only for this call, so every query must run through ToListAsync or
        // CountAsync before the method returns.
        await using PelvaZoDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Filtering comes before sorting and counting, so the total and the page are drawn from
        // the same rows.
        IQueryable<Track> baseQuery = ApplyTextQuery(CreateBrowseBaseQuery(context, filter, albumArtist), query);

        // Apply sorting.
        baseQuery = ApplyTrackSort(baseQuery, sortColumn, sortDirection);

        // Get total count before applying pagination.
        int totalCount = await baseQuery.CountAsync(cancellationToken);

        // Apply pagination.
        List<Track> items = await baseQuery
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        // Page is 1-based: page 3 with pageSize 25 skips 50 rows and takes up to 25, while
        // TotalCount still counts every matching row.
        return new PagedTracksResult
        {
            Items = items,
            TotalCount = totalCount,
            Page = page,
            PageSize = pageSize
        };
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AlbumSummary>> GetAlbumsAsync(string? query = null, TrackQueryFilter filter = TrackQueryFilter.None, string? artistName = null, CancellationToken cancellationToken = default)
    {
        await using PelvaZoDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken);

        // baseQuery is kept without the text query, so the fuzzy and semantic steps below can
        // reach filtered rows that the text search missed.
        IQueryable<Track> baseQuery = CreateBrowseBaseQuery(context, filter, artistName);

        List<AlbumBrowseRow> rows = await ProjectAlbumSummaryRows(ApplyTextQuery(baseQuery, query))
            .ToListAsync(cancellationToken);

        var albums = rows.Select(MapAlbumSummary).ToList();

        // If the query is substantial but only few albums matched the text search, attempt a fuzzy album match.
        if (!string.IsNullOrWhiteSpace(query) && query.Length >= 4 && albums.Count < 5)
        {
            // The fuzzy step loads every distinct album title in the filtered library into memory.
            // It runs for a query like "abbey" (5 characters) that found 2 albums, but not for
            // "abb".
            List<string> allAlbumTitles = await baseQuery
                .Where(t => t.Album != null)
                .Select(t => t.Album!)
                .Distinct()
                .ToListAsync(cancellationToken);

            // FuzzyRank gets a 0.80 cutoff and a cap of 10 titles; an empty result leaves the
            // direct albums unchanged.
            IReadOnlyList<string> fuzzyAlbums = FuzzyMatcher.FuzzyRank(allAlbumTitles, query, 0.80, maxResults: 10);
            if (fuzzyAlbums.Count > 0)
            {
                // Rows are matched by title only, so albums by any artist with a ranked title are
                // projected.
                List<AlbumBrowseRow> fuzzyAlbumRows = await ProjectAlbumSummaryRows(baseQuery.Where(t => t.Album != null && fuzzyAlbums.Contains(t.Album)))
                    .ToListAsync(cancellationToken);

                List<AlbumSummary> fuzzyAlbumSummaries = fuzzyAlbumRows.Select(MapAlbumSummary).ToList();

                // Text matches come first, so DistinctBy keeps them over a fuzzy entry with the
                // same title and artist. This artist, year and title order is applied only when
                // fuzzy albums were found.
                albums = albums
                    .Concat(fuzzyAlbumSummaries)
                    .DistinctBy(a => (a.Title, a.Artist))
                    .OrderBy(a => a.Artist, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(a => a.Year)
                    .ThenBy(a => a.Title, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        // The semantic step needs a trimmed query of at least 3 characters and fewer than 20
        // albums so far. This check trims but the fuzzy check above does not, so "  ab" passes the
        // fuzzy length test yet stops here.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 3 || albums.Count >= 20)
        {
            return albums;
        }

        IReadOnlyList<SemanticTrackMatch> semanticMatches = await semanticTrackSearchService.FindMatchesAsync(query, 40, cancellationToken);
        if (semanticMatches.Count == 0)
        {
            return albums;
        }

        HashSet<(string Title, string Artist)> directAlbumKeys = albums.Select(r => (r.Title, r.Artist)).ToHashSet();
        // ToDictionary throws if the matches repeat a TrackId.
        Dictionary<int, SemanticTrackMatch> matchByTrackId = semanticMatches.ToDictionary(m => m.TrackId);

        var semanticTrackRows = await baseQuery
            .Where(t => t.Album != null && matchByTrackId.Keys.Contains(t.Id))
            .Select(t => new
            {
                t.Id,
                Title = t.Album!,
                Artist = t.AlbumArtist ?? t.Artist ?? "Unknown Artist"
            })
            .ToListAsync(cancellationToken);

        // Tracks are grouped by album title and artist, where a missing album artist falls back to
        // the track artist and then "Unknown Artist". Each album keeps its highest-scoring match,
        // and albums already in the direct results are dropped.
        Dictionary<(string Title, string Artist), SemanticTrackMatch> bestMatchByAlbum = semanticTrackRows
            .GroupBy(t => (t.Title, t.Artist))
            .Select(g => new
            {
                g.Key,
                Match = g.Select(x => matchByTrackId[x.Id]).OrderByDescending(m => m.Score).First()
            })
            .Where(x => !directAlbumKeys.Contains(x.Key))
            .ToDictionary(x => x.Key, x => x.Match);

        if (bestMatchByAlbum.Count == 0)
        {
            return albums;
        }

        // Only titles go to the database, so tracks by other artists with the same title are
        // loaded too; the key check below removes them.
        List<string> candidateAlbumTitles = [.. bestMatchByAlbum.Keys.Select(k => k.Title).Distinct()];
        List<Track> candidateTracks = await baseQuery
            .Where(t => t.Album != null && candidateAlbumTitles.Contains(t.Album))
            .ToListAsync(cancellationToken);

        // Grouping also uses Year, so an album whose tracks span two years yields two summaries
        // that share the album's score and label.
        List<AlbumSummary> semanticAlbums = candidateTracks
            .GroupBy(t => new
            {
                Title = t.Album,
                Artist = t.AlbumArtist ?? t.Artist ?? "Unknown Artist",
                t.Year
            })
            .Where(g => g.Key.Title != null && bestMatchByAlbum.ContainsKey((g.Key.Title!, g.Key.Artist)))
            .Select(g => new AlbumBrowseRow
            {
                Title = g.Key.Title!,
                Artist = g.Key.Artist,
                Year = g.Key.Year,
                TrackCount = g.Count(),
                SampleFilePath = g.Select(t => t.FilePath).FirstOrDefault(),
                SampleArtworkUrl = g.Select(t => t.ArtworkUrl).FirstOrDefault(url => url != null)
            })
            .Select(MapAlbumSummary)
            .ToList()
            .Select(a => a with
            {
                SemanticScore = bestMatchByAlbum[(a.Title, a.Artist)].Score,
                SemanticMatchLabel = bestMatchByAlbum[(a.Title, a.Artist)].Source
            })
            .OrderByDescending(a => a.SemanticScore)
            .ThenBy(a => a.Artist, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Semantic albums always follow the direct and fuzzy ones, whatever their scores.
        return albums.Concat(semanticAlbums).ToList();
    }

    /// <inheritdoc />
    public async Task<IEnumerable<Track>> SearchTracksAsync(string query, CancellationToken cancellationToken = default)
    {
        // A track also matches when any one of its genre entries equals the query.
        await using PelvaZoDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken);

        // These are exact, whole-value comparisons with no partial matching.
        return await context.Tracks
            .Where(t => t.Title == query || t.Artist == query ||
                 t.Album == query || t.Genres.Any(g => g.Genre == query) || t.FilePath == query)
            .ToListAsync(cancellationToken);
    }
}
