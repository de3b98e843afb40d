/*
 * Answers the library browser's read queries and its two folder-exclusion writes, each call
 * running on its own short-lived context from the factory. Track queries start from
 * CreateBrowseBaseQuery, which drops hidden tracks and those under excluded folders and can narrow
 * to an artist. ApplyFilter and ApplyTextQuery then narrow further, and a grouping or Sort shapes
 * the result. Text searches can add fuzzy album matches and semantic matches scoring at least
 * MinSemanticScore, placed after the direct hits and never repeating them. The folder tree is
 * built in memory from track paths, and the detail views aggregate in memory over the same visible
 * tracks and the song similarity cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.LibraryBrowsing;

/// <summary>
/// Centralized read-only query service for the library browser view.
/// Uses DbContextFactory to create a fresh context per operation for thread safety.
/// Offloads DB execution to thread pool threads to avoid SQLite single-connection
/// contention with the UI thread's shared context.
/// </summary>
public partial class LibraryBrowseService : ILibraryBrowseService
{
    /// <summary>
    /// Search albums by optional text query and optional artist filter.
    /// When an artist filter is active, only that artist's albums are returned.
    /// </summary>
    public async Task<IReadOnlyList<AlbumSummary>> SearchAlbumsAsync(
        string? query, string? artistName = null, CancellationToken cancellationToken = default)
    {
        // The context is disposed when the method returns, so every query below must finish inside
        // this call.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // The text, fuzzy and semantic branches all build on this one query, so each of them
        // honours the artist filter, hidden tracks and excluded folders.
        var baseQuery = CreateBrowseBaseQuery(context, TrackQueryFilter.None, artistName);

        // An empty or whitespace query returns the base unchanged, so every album of the artist,
        // or of the library, is listed.
        var filtered = ApplyTextQuery(baseQuery, query);

        // Grouping and ordering run in the database: one row per album title and artist, ordered
        // by artist, year and title.
        var results = await ProjectAlbumSummaryRows(filtered)
            .ToListAsync(cancellationToken);

        var mapped = results
            .Select(MapAlbumSummary)
            .ToList();

        // Dictionary fallback: merge fuzzy album matches (typo tolerance)
        if (!string.IsNullOrWhiteSpace(query) && query.Length >= 4 && mapped.Count < 5)
        {
            // This branch runs only for a query of at least four characters, measured before
            // trimming, that found fewer than five albums. It loads every distinct album title of
            // the base query, with no text filter, so that FuzzyRank can score the titles in
            // memory (at least 0.8, at most 10 kept).
            var distinctAlbums = await EntityFrameworkQueryableExtensions.ToListAsync(
                baseQuery.Where(t => t.Album != null).Select(t => t.Album!).Distinct(),
                cancellationToken);

            var fuzzyAlbums = FuzzyMatcher.FuzzyRank(distinctAlbums, query, minScore: 0.8, maxResults: 10);
            if (fuzzyAlbums.Count > 0)
            {
                // The ranked titles become an IN list, and their tracks are grouped into album
                // rows the same way as the direct hits.
                var fuzzyQuery = baseQuery
                    .Where(t => t.Album != null && fuzzyAlbums.Contains(t.Album!));

                var fuzzyResults = await ProjectAlbumSummaryRows(fuzzyQuery)
                    .ToListAsync(cancellationToken);

                var fuzzyMapped = fuzzyResults
                    .Select(MapAlbumSummary)
                    .ToList();

                // DistinctBy keeps the first row for each title and artist, so a direct hit wins
                // over its fuzzy twin. The merged list is then sorted again in memory, ignoring
                // case, because the two sources were each ordered separately.
                mapped = mapped.Concat(fuzzyMapped)
                    .DistinctBy(a => (a.Title, a.Artist))
                    .OrderBy(a => a.Artist, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(a => a.Year)
                    .ThenBy(a => a.Title, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        // Semantic fallback: merge in albums when track embeddings suggest a match.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 3 || mapped.Count >= 20)
            return mapped;

        // The semantic step is skipped for an empty query, for one shorter than three characters
        // once trimmed, or when 20 or more albums are already listed. Otherwise it asks for up to
        // 40 track matches.
        var matches = await _semanticTrackSearchService.FindMatchesAsync(
            query,
            maxResults: 40,
            cancellationToken);

        if (matches.Count == 0)
            return mapped;

        // Albums already listed by the text or fuzzy match are kept out of the semantic rows
        // through this set.
        var directAlbumKeys = mapped.Select(r => (r.Title, r.Artist)).ToHashSet();
        // This needs each TrackId to appear only once in the matches, because ToDictionary throws
        // on a repeated key.
        var matchByTrackId = matches.ToDictionary(m => m.TrackId);

        // Album keys use the same album-artist, artist, "Unknown Artist" fallback as
        // ProjectAlbumSummaryRows, so they compare equal to the keys in directAlbumKeys.
        var tracksQuery = baseQuery
            .Where(t => t.Album != null && matchByTrackId.Keys.Contains(t.Id))
            .Select(t => new { t.Id, Title = t.Album!, Artist = t.AlbumArtist ?? t.Artist ?? "Unknown Artist" });

        var rawTracks = await tracksQuery
            .ToListAsync(cancellationToken);

        // Each album takes the score of its best-matching track. For example, tracks scoring 55
        // and 72 give the album 72, which passes the 60 cut; an album whose only track scores 55
        // is dropped.
        var bestMatchByAlbum = rawTracks
            .GroupBy(t => (t.Title, t.Artist))
            .Select(g => new { Key = g.Key, Match = g.Select(t => matchByTrackId.GetValueOrDefault(t.Id)).Where(m => m != null).Select(m => m!).MaxBy(m => m.Score) })
            .Where(x => x.Match != null && x.Match.Score >= MinSemanticScore && !directAlbumKeys.Contains(x.Key))
            .ToDictionary(x => x.Key, x => x.Match);

        if (bestMatchByAlbum.Count == 0)
            return mapped;

        // Find tracks for those albums, project per track so we can pick one that has artwork.
        var candidateAlbumTitles = bestMatchByAlbum.Keys.Select(k => k.Item1).Distinct().ToList();
        // The filter uses titles only, so albums by other artists that share a title also load.
        // They get a null SemanticScore below and sort after the scored rows.
        var filteredBase = baseQuery.Where(t => t.Album != null && candidateAlbumTitles.Contains(t.Album));

        // Use grouping to pick an album sample that includes artwork when possible.
        var rawAlbums = await filteredBase
            .ToListAsync(cancellationToken);

        // The tracks were loaded whole, so this grouping runs in memory. Year is part of the key,
        // so an album whose tracks carry different years splits into one row per year, unlike the
        // database grouping, which takes the latest year. Groups with no non-blank artwork are
        // dropped.
        var semanticRows = rawAlbums
            .GroupBy(t => new
            {
                Title = t.Album!,
                Artist = t.AlbumArtist ?? t.Artist ?? "Unknown Artist",
                Year = t.Year
            })
            .Where(g => g.Any(t => !string.IsNullOrWhiteSpace(t.ArtworkUrl)))
            .Select(g => new AlbumBrowseRow
            {
                Title = g.Key.Title,
                Artist = g.Key.Artist,
                Year = g.Key.Year,
                TrackCount = g.Count(),
                SampleFilePath = g.Select(t => t.FilePath).FirstOrDefault(),
                SampleArtworkUrl = g.Select(t => t.ArtworkUrl)
                    .FirstOrDefault(url => url != null)
            })
            .Select(MapAlbumSummary)
            .ToList()
            .Select(a => a with { SemanticScore = bestMatchByAlbum.GetValueOrDefault((a.Title, a.Artist))?.Score })
            .OrderByDescending(a => a.SemanticScore)
            .ThenBy(a => a.Artist, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Semantic rows go after the text and fuzzy rows rather than being merged into their
        // order, so direct hits always come first.
        return mapped
            .Concat(semanticRows)
            .ToList();
    }

    /// <summary>
    /// Each call opens its own context from this factory and disposes it at the end, so no context
    /// outlives a call.
    /// </summary>
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory = contextFactory;
    /// <summary>
    /// Gives the semantic track matches behind the fallbacks in the track, album and facet
    /// searches.
    /// </summary>
    private readonly ISemanticTrackSearchService _semanticTrackSearchService = semanticTrackSearchService;

    /// <summary>Semantic matches below this score are not offered.</summary>
    private const double MinSemanticScore = 60;

    /// <summary>
    /// Gives text matches in the requested sort, then fills any room left with semantic matches
    /// that the text did not find.
    /// </summary>
    public async Task<IReadOnlyList<TrackSearchResult>> SearchTracksAsync(
        string? query,
        LibraryFilter? filter = null,
        SortOption sort = SortOption.Artist,
        bool sortDescending = false,
        int? maxResults = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // No artist narrowing here; the optional LibraryFilter is applied first, and the text
        // query is applied on top of it.
        var baseQuery = CreateBrowseBaseQuery(context, TrackQueryFilter.None, null);
        if (filter != null)
            baseQuery = ApplyFilter(baseQuery, filter);
        // The sort runs before Take, so a limited result is the top of the sorted list. A
        // maxResults of null, zero or less means no limit.
        var matches = Sort(ApplyTextQuery(baseQuery, query), sort, sortDescending);
        if (maxResults is > 0)
            matches = matches.Take(maxResults.Value);
        // The single-argument TrackSearchResult constructor marks these rows as the direct text
        // matches.
        var results = (await TrackQueryExtensions.WithTags(matches).ToListAsync(cancellationToken))
            .Select(t => new TrackSearchResult(t)).ToList();

        // Semantic matches fill up a short text result, after the text matches.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 3 || (maxResults is > 0 && results.Count >= maxResults))
            return results;
        // Matches scoring under 60 are dropped, and a track reported more than once keeps its best
        // score. This runs only for a trimmed query of three or more characters while the page
        // still has room.
        var semantic = (await _semanticTrackSearchService.FindMatchesAsync(query, maxResults: 40, cancellationToken))
            .Where(m => m.Score >= MinSemanticScore)
            .GroupBy(m => m.TrackId).ToDictionary(g => g.Key, g => g.MaxBy(m => m.Score)!);
        // Tracks already found by text are skipped, so no track appears twice.
        var known = results.Select(r => r.Track.Id).ToHashSet();
        var ids = semantic.Keys.Where(id => !known.Contains(id)).ToList();
        if (ids.Count == 0)
            return results;
        // The extra tracks go through baseQuery, so the filter, hidden flag and folder exclusions
        // still apply, but the text query does not.
        var extra = await TrackQueryExtensions.WithTags(baseQuery.Where(t => ids.Contains(t.Id))).ToListAsync(cancellationToken);
        // The extras are ordered by semantic score, not by the requested sort, and only fill the
        // remaining room. For example, a limit of 25 with 18 text hits adds at most 7 semantic
        // tracks; without a limit, all of them are added.
        results.AddRange(extra
            .Select(t => new TrackSearchResult(t, true, semantic[t.Id].Source, null, semantic[t.Id].Score))
            .OrderByDescending(r => r.SemanticScore)
            .Take(maxResults is > 0 ? maxResults.Value - results.Count : int.MaxValue));
        return results;
    }

    /// <summary>
    /// Artists are named by album artist, else track artist; a text query keeps the artists
    /// whose name contains it.
    /// </summary>
    public async Task<IReadOnlyList<ArtistSummary>> GetArtistsAsync(
        string? query = null, LibraryFilter? filter = null, CancellationToken cancellationToken = default)
    {
        // Every artist starts from the visible tracks, narrowed by the optional filter.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var tracks = CreateBrowseBaseQuery(context, TrackQueryFilter.None, null);
        if (filter != null)
            tracks = ApplyFilter(tracks, filter);
        // The grouping runs in the database. The sample is the smallest file path and the greatest
        // artwork value in the group. A track with no album artist and no artist counts under
        // "Unknown Artist".
        var rows = await tracks
            .GroupBy(t => t.AlbumArtist ?? t.Artist ?? "Unknown Artist")
            .Select(g => new
            {
                Name = g.Key,
                AlbumCount = g.Where(t => t.Album != null).Select(t => t.Album).Distinct().Count(),
                TrackCount = g.Count(),
                SampleFilePath = g.Min(t => t.FilePath),
                SampleArtworkUrl = g.Max(t => t.ArtworkUrl),
            })
            .ToListAsync(cancellationToken);
        // The name test runs in memory after grouping, so it matches the grouped name, which may
        // be an album artist, and not every track artist inside the group. A blank query keeps all
        // artists.
        var term = query?.Trim();
        return rows
            .Where(r => string.IsNullOrEmpty(term) || r.Name.Contains(term, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => new ArtistSummary(r.Name, r.AlbumCount, r.TrackCount, r.SampleFilePath ?? string.Empty, r.SampleArtworkUrl))
            .ToList();
    }

    /// <summary>Without a filter this is the text, fuzzy and semantic album search.</summary>
    public async Task<IReadOnlyList<AlbumSummary>> GetAlbumsAsync(
        string? query = null, string? artistName = null, LibraryFilter? filter = null, CancellationToken cancellationToken = default)
    {
        // Only a non-empty filter takes the path below. That path narrows by artist, then by the
        // filter, then by the text, and adds no fuzzy or semantic rows.
        if (filter is null || filter.IsEmpty)
            return await GetAlbumsAsync(query, TrackQueryFilter.None, artistName, cancellationToken);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var tracks = ApplyTextQuery(ApplyFilter(CreateBrowseBaseQuery(context, TrackQueryFilter.None, artistName), filter), query);
        return (await ProjectAlbumSummaryRows(tracks).ToListAsync(cancellationToken)).Select(MapAlbumSummary).ToList();
    }

    /// <summary>
    /// The artist name matches either the track artist or the album artist, ignoring case, while
    /// the album title must be equal. Missing disc or track numbers count as 0 and sort first.
    /// </summary>
    public async Task<IReadOnlyList<Track>> GetTracksByAlbumAsync(string albumTitle, string artistName, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await TrackQueryExtensions.WithTags(CreateBrowseBaseQuery(context, TrackQueryFilter.None, artistName)
                .Where(t => t.Album == albumTitle)
                .OrderBy(t => t.DiscNumber ?? 0).ThenBy(t => t.TrackNumber ?? 0).ThenBy(t => t.Title))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Ordered chronologically, then by album and running order. Tracks with no year count as year
    /// 0 and come first.
    /// </summary>
    public async Task<IReadOnlyList<Track>> GetTracksByArtistAsync(string artistName, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await TrackQueryExtensions.WithTags(CreateBrowseBaseQuery(context, TrackQueryFilter.None, artistName)
                .OrderBy(t => t.Year ?? 0).ThenBy(t => t.Album).ThenBy(t => t.DiscNumber ?? 0).ThenBy(t => t.TrackNumber ?? 0))
            .ToListAsync(cancellationToken);
    }

    /// <summary>Every visible track at any depth under the folder, in path order.</summary>
    public async Task<IReadOnlyList<Track>> GetTracksByFolderAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        // The trailing separator keeps sibling folders that share a name prefix apart; a folder of
        // /music/rock does not take in /music/rockabilly/a.mp3. Sorting by path keeps subfolders
        // together.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var prefix = Path.TrimEndingDirectorySeparator(folderPath) + Path.DirectorySeparatorChar;
        return await TrackQueryExtensions.WithTags(CreateBrowseBaseQuery(context, TrackQueryFilter.None, null)
                .Where(t => t.FilePath.StartsWith(prefix))
                .OrderBy(t => t.FilePath))
            .ToListAsync(cancellationToken);
    }

    public Task<IReadOnlyList<FacetBrowseResult>> GetGenreFacetsAsync(string? query = null, CancellationToken cancellationToken = default) =>
        GetTagFacetsAsync("genre", query, cancellationToken);

    public Task<IReadOnlyList<FacetBrowseResult>> GetMoodFacetsAsync(string? query = null, CancellationToken cancellationToken = default) =>
        GetTagFacetsAsync("mood", query, cancellationToken);

    /// <summary>
    /// Any tagType other than "genre" is read as mood.
    /// </summary>
    private async Task<IReadOnlyList<FacetBrowseResult>> GetTagFacetsAsync(string tagType, string? query, CancellationToken ct)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        // Two id sets: the counts use the text-matched tracks, while the semantic additions may
        // come from any visible track.
        var baseIds = CreateBrowseBaseQuery(context, TrackQueryFilter.None, null).Select(t => t.Id);
        var ids = ApplyTextQuery(CreateBrowseBaseQuery(context, TrackQueryFilter.None, null), query).Select(t => t.Id);
        var counts = tagType == "genre"
            ? await context.TrackGenres.Where(g => ids.Contains(g.TrackId)).GroupBy(g => g.Genre)
                .Select(g => new { g.Key, Count = g.Count() }).OrderByDescending(g => g.Count).ToListAsync(ct)
            : await context.TrackMoods.Where(m => ids.Contains(m.TrackId)).GroupBy(m => m.Mood)
                .Select(g => new { g.Key, Count = g.Count() }).OrderByDescending(g => g.Count).ToListAsync(ct);
        // Counts are tag rows per track before spellings are merged, so a track holding both
        // "Hip-Hop" and "hip-hop" adds two to the merged facet.
        var results = BuildNormalizedFacetResults(counts.Select(c => (c.Key, c.Count)), tagType);
        return tagType == "genre"
            ? await AppendSemanticGenreFacetResultsAsync(context, results, baseIds, query, ct)
            : await AppendSemanticMoodFacetResultsAsync(context, results, baseIds, query, ct);
    }

    /// <summary>
    /// One root per library folder, with a node for every folder that holds tracks below it;
    /// TrackCount counts all tracks at any depth, excluded folders included and marked.
    /// </summary>
    public async Task<IReadOnlyList<FolderNode>> GetFolderTreeAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // All visible track paths are loaded once and grouped per library folder in memory. The
        // tree is not built from CreateBrowseBaseQuery, so tracks in excluded folders still count.
        var folders = await context.LibraryFolders.AsNoTracking().OrderBy(f => f.FolderPath).ToListAsync(cancellationToken);
        // Stored exclusions are trimmed of trailing separators, so they compare equal to directory
        // names, which carry none.
        var excluded = (await context.ExcludedFolders.AsNoTracking().Select(e => e.SubFolderPath).ToListAsync(cancellationToken))
            .Select(Path.TrimEndingDirectorySeparator).ToHashSet(StringComparer.Ordinal);
        var paths = await context.Tracks.AsNoTracking().Where(t => !t.IsHidden)
            .Select(t => new { t.LibraryFolderId, t.FilePath }).ToListAsync(cancellationToken);

        var roots = new List<FolderNode>();
        foreach (var folder in folders)
        {
            var root = Path.TrimEndingDirectorySeparator(folder.FolderPath);
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var path in paths.Where(p => p.LibraryFolderId == folder.Id))
            {
                // Each track adds one to every folder from its own up to the root. For example,
                // under root /m the file /m/a/b/x.mp3 adds to /m/a/b, /m/a and /m. The length test
                // stops the walk above the root even when the root is never reached, and the
                // comparison is case-sensitive.
                for (var dir = Path.GetDirectoryName(path.FilePath); dir is not null && dir.Length >= root.Length; dir = Path.GetDirectoryName(dir))
                {
                    counts[dir] = counts.GetValueOrDefault(dir) + 1;
                    if (dir == root) break;
                }
            }
            // A blank display name falls back to the last part of the root path.
            roots.Add(BuildNode(root, string.IsNullOrWhiteSpace(folder.FolderName) ? Path.GetFileName(root) : folder.FolderName, folder.Id, counts, excluded));
        }
        return roots;
    }

    /// <summary>
    /// Children are the counted folders whose direct parent is this path, found again at each level
    /// by a scan over all keys. A folder holding tracks only deeper down still gets a node, because
    /// the walk counted every ancestor. A root with no tracks gets a count of 0 and no children.
    /// </summary>
    private static FolderNode BuildNode(string path, string name, int folderId, Dictionary<string, int> counts, HashSet<string> excluded) => new()
    {
        Path = path,
        DisplayName = name,
        TrackCount = counts.GetValueOrDefault(path),
        LibraryFolderId = folderId,
        IsExcluded = excluded.Contains(path),
        Children = counts.Keys
            .Where(k => Path.GetDirectoryName(k) == path)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .Select(k => BuildNode(k, Path.GetFileName(k), folderId, counts, excluded))
            .ToList(),
    };

    /// <summary>
    /// The path is stored without a trailing separator, which is the form CreateBrowseBaseQuery
    /// appends a separator to and GetFolderTreeAsync compares against. Excluding an already
    /// excluded folder does nothing.
    /// </summary>
    public async Task ExcludeFolderAsync(int libraryFolderId, string subFolderPath, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var path = Path.TrimEndingDirectorySeparator(subFolderPath);
        if (await context.ExcludedFolders.AnyAsync(e => e.LibraryFolderId == libraryFolderId && e.SubFolderPath == path, cancellationToken))
            return;
        context.ExcludedFolders.Add(new ExcludedFolder { LibraryFolderId = libraryFolderId, SubFolderPath = path, CreatedAt = DateTime.UtcNow });
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Removes every matching exclusion row. When none matches, SaveChanges runs with nothing to
    /// write.
    /// </summary>
    public async Task IncludeFolderAsync(int libraryFolderId, string subFolderPath, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var path = Path.TrimEndingDirectorySeparator(subFolderPath);
        context.ExcludedFolders.RemoveRange(await context.ExcludedFolders
            .Where(e => e.LibraryFolderId == libraryFolderId && e.SubFolderPath == path).ToListAsync(cancellationToken));
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The facet groups for the filter, with every genre or mood the filter selects kept in its
    /// group (at count 0 when no track has it any more), so a selection can always be cleared.
    /// </summary>
    public async Task<IReadOnlyList<FacetGroup>> GetTrackFacetsAsync(
        LibraryFilter? currentFilter = null, string? query = null, CancellationToken cancellationToken = default)
    {
        // Without a filter, the groups are returned as they come.
        var groups = (await GetFacetGroupsAsync(currentFilter!, query, cancellationToken)).ToList();
        if (currentFilter is null)
            return groups;
        // Adds each selected value that is missing from its dimension's group (compared ignoring
        // case) at count 0, replacing the group, or appending it when the dimension has none. For
        // example, a required "Jazz" that no track carries any more shows as Jazz with count 0.
        void KeepSelected(string dimension, IEnumerable<string> selected)
        {
            var index = groups.FindIndex(g => g.Dimension == dimension);
            var values = index >= 0 ? groups[index].Values.ToList() : [];
            var missing = selected.Where(s => !values.Any(v => string.Equals(v.Label, s, StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Count == 0) return;
            var group = new FacetGroup(dimension, values.Concat(missing.Select(m => new FacetValue(m, 0))).ToList());
            if (index >= 0) groups[index] = group; else groups.Add(group);
        }
        KeepSelected("Genre", currentFilter.RequiredGenres.Concat(currentFilter.ExcludedGenres));
        KeepSelected("Mood", currentFilter.RequiredMoods.Concat(currentFilter.ExcludedMoods));
        return groups;
    }

    public async Task<IReadOnlyList<string>> GetAvailableValuesAsync(string dimension, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var tracks = CreateBrowseBaseQuery(context, TrackQueryFilter.None, null);
        var ids = tracks.Select(t => t.Id);
        // Only letters are kept, then lowercased, so "Vocal Type" and "vocal_type" both become
        // "vocaltype". An unknown dimension gives an empty list.
        var key = new string(dimension.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        // Each value list is limited to the tags of visible tracks outside excluded folders. Both
        // "year" and "originalyear" read Year.
        List<string> values = key switch
        {
            "year" or "originalyear" => (await tracks.Where(t => t.Year != null).Select(t => t.Year!.Value).Distinct()
                .OrderByDescending(y => y).ToListAsync(cancellationToken)).Select(y => y.ToString()).ToList(),
            "genre" => await context.TrackGenres.Where(g => ids.Contains(g.TrackId)).Select(g => g.Genre).Distinct().ToListAsync(cancellationToken),
            "subgenre" => await context.TrackSubgenres.Where(g => ids.Contains(g.TrackId)).Select(g => g.Subgenre).Distinct().ToListAsync(cancellationToken),
            "mood" => await context.TrackMoods.Where(m => ids.Contains(m.TrackId)).Select(m => m.Mood).Distinct().ToListAsync(cancellationToken),
            "theme" => await context.TrackThemes.Where(x => ids.Contains(x.TrackId)).Select(x => x.Theme).Distinct().ToListAsync(cancellationToken),
            "instrument" => await context.TrackInstruments.Where(i => ids.Contains(i.TrackId)).Select(i => i.Instrument).Distinct().ToListAsync(cancellationToken),
            // The vocal type is the value a vocal-type filter reads: the track's vocal gender.
            "vocaltype" => await context.TrackVocalCharacteristics.Where(v => ids.Contains(v.TrackId) && v.VocalGender != null).Select(v => v.VocalGender!).Distinct().ToListAsync(cancellationToken),
            "productionstyle" => await context.TrackProductionStyles.Where(p => ids.Contains(p.TrackId) && p.ProductionStyle != null).Select(p => p.ProductionStyle!).Distinct().ToListAsync(cancellationToken),
            "artist" or "artisttitle" => await tracks.Where(t => t.Artist != null).Select(t => t.Artist!).Distinct().ToListAsync(cancellationToken),
            "album" => await tracks.Where(t => t.Album != null).Select(t => t.Album!).Distinct().ToListAsync(cancellationToken),
            "fileformat" => await tracks.Where(t => t.FileFormat != null).Select(t => t.FileFormat!).Distinct().ToListAsync(cancellationToken),
            _ => [],
        };
        // Years keep their numeric, newest-first order. Other values drop blanks and are sorted
        // ignoring case.
        return key is "year" or "originalyear"
            ? values
            : values.Where(v => !string.IsNullOrWhiteSpace(v)).Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// This reads context.Tracks directly, not the browse base query, so hidden tracks and tracks
    /// in excluded folders are still returned by id.
    /// </summary>
    public async Task<Track?> GetTrackWithFullDetailsAsync(int trackId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await TrackQueryExtensions.WithTags(context.Tracks.AsNoTracking())
            .Include(t => t.ProcessingStatus)
            .Include(t => t.LibraryFolder)
            // The track's recent plays, newest first, for its details.
            .Include(t => t.PlayHistories.OrderByDescending(h => h.PlayedAt).Take(10))
            .FirstOrDefaultAsync(t => t.Id == trackId, cancellationToken);
    }

    /// <summary>Null when no visible track carries the artist name.</summary>
    public async Task<ArtistDetailsDto?> GetArtistDetailsAsync(string artistName, CancellationToken cancellationToken = default)
    {
        // Built from GetTracksByArtistAsync, so tracks count when either their artist or their
        // album artist is the name.
        var tracks = await GetTracksByArtistAsync(artistName, cancellationToken);
        if (tracks.Count == 0)
            return null;
        // Albums are grouped by title alone, with the latest year, the track count and the summed
        // plays; the newest come first.
        var albums = tracks.Where(t => t.Album != null)
            .GroupBy(t => t.Album!)
            .Select(g => new AlbumSummaryWithPlays(g.Key, g.Max(t => t.Year), g.Count(), g.Sum(t => t.PlayCount)))
            .OrderByDescending(a => a.Year ?? 0).ThenBy(a => a.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Play time is summed as long, so a total past the int range still fits. The top tracks
        // are the ten most played, with ties broken by title.
        return new ArtistDetailsDto(
            artistName,
            tracks.Select(t => t.ArtworkUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)),
            tracks.Count,
            albums.Count,
            tracks.Sum(t => (long)t.TotalPlayDurationMs),
            tracks.Sum(t => t.PlayCount),
            albums,
            TopTags(tracks.SelectMany(t => t.Genres.Select(g => g.Genre))),
            TopTags(tracks.SelectMany(t => t.Moods.Select(m => m.Mood))),
            tracks.OrderByDescending(t => t.PlayCount).ThenBy(t => t.Title).Take(10).ToList(),
            Average(tracks.Select(t => t.Bpm)),
            Average(tracks.Select(t => t.EnergyLevel)),
            await GetSimilarArtistsAsync(tracks, cancellationToken));
    }

    /// <summary>
    /// Hidden tracks and tracks in excluded folders are not counted.
    /// </summary>
    public async Task<int> GetTotalTrackCountAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await CreateBrowseBaseQuery(context, TrackQueryFilter.None, null).CountAsync(cancellationToken);
    }

    /// <summary>Null when the album has no visible tracks under that artist.</summary>
    public async Task<AlbumDetailsDto?> GetAlbumDetailsAsync(string albumTitle, string artistName, CancellationToken cancellationToken = default)
    {
        // The returned title and artist are the arguments as given, not the stored spellings.
        var tracks = await GetTracksByAlbumAsync(albumTitle, artistName, cancellationToken);
        if (tracks.Count == 0)
            return null;
        return new AlbumDetailsDto(
            albumTitle,
            artistName,
            tracks.Max(t => t.Year),
            tracks.Select(t => t.ArtworkUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)),
            tracks,
            TopTags(tracks.SelectMany(t => t.Genres.Select(g => g.Genre))),
            TopTags(tracks.SelectMany(t => t.Moods.Select(m => m.Mood))),
            Average(tracks.Select(t => t.Bpm)),
            Average(tracks.Select(t => t.EnergyLevel)),
            Average(tracks.Select(t => t.Brightness)),
            Average(tracks.Select(t => t.Warmth)),
            await GetSimilarArtistsAsync(tracks, cancellationToken));
    }

    /// <summary>
    /// The 20 most similar visible tracks from the similarity cache (current cache version),
    /// whichever side of the stored pair the track is on; Similarity is the overall 0-100 score.
    /// </summary>
    public async Task<IReadOnlyList<SimilarTrackRecommendation>> GetSimilarTracksAsync(int trackId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The same pair of tracks can appear in either stored order, so each other track keeps its
        // highest score.
        var pairs = await SimilarPairs(context, [trackId]).ToListAsync(cancellationToken);
        var scores = pairs.GroupBy(p => p.Other).ToDictionary(g => g.Key, g => g.Max(p => p.Score));
        var ids = scores.Keys.ToList();
        // The similar tracks are limited to visible tracks outside excluded folders; the lookup
        // into scores cannot miss, since ids comes from its keys.
        var tracks = await CreateBrowseBaseQuery(context, TrackQueryFilter.None, null)
            .Where(t => ids.Contains(t.Id)).Select(t => new { t.Id, t.Title, t.Artist }).ToListAsync(cancellationToken);
        return tracks
            .Select(t => new SimilarTrackRecommendation(t.Title ?? string.Empty, t.Artist ?? string.Empty, t.Id, scores[t.Id]))
            .OrderByDescending(r => r.Similarity).ThenBy(r => r.TrackId)
            .Take(20)
            .ToList();
    }

    /// <summary>
    /// Other artists whose cached similarity to these tracks is highest on average, top five; the
    /// average 0-100 score is given as a fraction (0.86 for 86), as SimilarArtistRecommendation has it.
    /// </summary>
    private async Task<IReadOnlyList<SimilarArtistRecommendation>> GetSimilarArtistsAsync(IReadOnlyList<Track> tracks, CancellationToken ct)
    {
        // A context of its own, so this also works when the tracks came from a context that is
        // already disposed.
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var own = tracks.Select(t => t.Id).ToList();
        // The own-artist set is built from the track artist only, compared ignoring case; similar
        // tracks by these artists are skipped.
        var artists = tracks.Select(t => t.Artist).Where(a => a != null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pairs = await SimilarPairs(context, own).ToListAsync(ct);
        var otherIds = pairs.Select(p => p.Other).Distinct().ToList();
        var others = await CreateBrowseBaseQuery(context, TrackQueryFilter.None, null)
            .Where(t => otherIds.Contains(t.Id) && t.Artist != null)
            .Select(t => new { t.Id, t.Title, Artist = t.Artist! }).ToDictionaryAsync(t => t.Id, ct);
        // Pairs are grouped by the other track's artist, ignoring case. The best pair supplies the
        // sample track, and the average over every pair becomes the fraction; for example, scores
        // 90 and 82 give 0.86. The top five are kept.
        return pairs.Where(p => others.ContainsKey(p.Other) && !artists.Contains(others[p.Other].Artist))
            .GroupBy(p => others[p.Other].Artist, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var best = g.MaxBy(p => p.Score)!;
                return new SimilarArtistRecommendation(g.Key, others[best.Other].Title ?? string.Empty, best.Other, g.Average(p => p.Score) / 100);
            })
            .OrderByDescending(a => a.AverageSimilarity).ThenBy(a => a.ArtistName, StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();
    }

    /// <summary>
    /// The track on the far side of a cached pair and that pair's overall score.
    /// </summary>
    private sealed record SimilarPair(int Other, double Score);

    /// <summary>
    /// Keeps pairs with exactly one side in trackIds and takes the other side. For ids [5], the
    /// rows (5,9) and (9,5) both give Other 9, and a row (5,7) with 7 also in the set is skipped.
    /// Rows with no overall score are left out.
    /// </summary>
    private static IQueryable<SimilarPair> SimilarPairs(PelvaZoDbContext context, List<int> trackIds) =>
        context.SongSimilarityCache.AsNoTracking()
            .Where(c => c.CacheVersion == 4 && c.OverallSimilarityScore != null
                        && (trackIds.Contains(c.TrackAId) || trackIds.Contains(c.TrackBId))
                        && !(trackIds.Contains(c.TrackAId) && trackIds.Contains(c.TrackBId)))
            .Select(c => new SimilarPair(trackIds.Contains(c.TrackAId) ? c.TrackBId : c.TrackAId, c.OverallSimilarityScore!.Value));

    /// <summary>
    /// Groups ignoring case, naming each group by the first spelling met, and keeps the five most
    /// frequent, with ties in name order.
    /// </summary>
    private static IReadOnlyList<TagCount> TopTags(IEnumerable<string> tags) => tags
        .Where(t => !string.IsNullOrWhiteSpace(t))
        .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
        .Select(g => new TagCount(g.Key, g.Count()))
        .OrderByDescending(t => t.Count).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
        .Take(5)
        .ToList();

    /// <summary>
    /// Nulls are skipped, and null is returned when no value is present; for example, 120, null and
    /// 100 give 110.
    /// </summary>
    private static double? Average(IEnumerable<int?> values)
    {
        var present = values.Where(v => v.HasValue).Select(v => (double)v!.Value).ToList();
        return present.Count == 0 ? null : present.Average();
    }

    // ── Query building blocks shared by the browse members ───────────────────

    private sealed class AlbumBrowseRow
    {
        /// <summary>
        /// A named class with init setters, so EF Core can project into it inside
        /// ProjectAlbumSummaryRows and the query can still be composed and ordered before
        /// MapAlbumSummary runs in memory.
        /// </summary>
        public string Title { get; init; } = string.Empty;
        public string Artist { get; init; } = string.Empty;
        public int? Year { get; init; }
        public int TrackCount { get; init; }
        public string? SampleFilePath { get; init; }
        public string? SampleArtworkUrl { get; init; }
    }

    /// <summary>
    /// A null sample path becomes an empty string.
    /// </summary>
    private static AlbumSummary MapAlbumSummary(AlbumBrowseRow row) =>
        new(row.Title, row.Artist, row.Year, row.TrackCount, row.SampleFilePath ?? string.Empty, row.SampleArtworkUrl);

    /// <summary>
    /// Copies a facet browse result field for field, semantic markers included.
    /// </summary>
    private static FacetValue MapFacetValue(FacetBrowseResult result) =>
        new(result.Value, result.Count, result.IsSemanticMatch, result.SemanticMatchLabel, result.SemanticMatchReason, result.SemanticScore);

    /// <summary>One row per album title and artist (album artist, else track artist), in browse order.</summary>
    private static IQueryable<AlbumBrowseRow> ProjectAlbumSummaryRows(IQueryable<Track> tracks) => tracks
        .Where(t => t.Album != null)
        .GroupBy(t => new { Title = t.Album!, Artist = t.AlbumArtist ?? t.Artist ?? "Unknown Artist" })
        .Select(g => new AlbumBrowseRow
        {
            Title = g.Key.Title,
            Artist = g.Key.Artist,
            Year = g.Max(t => t.Year),
            TrackCount = g.Count(),
            SampleFilePath = g.Min(t => t.FilePath),
            SampleArtworkUrl = g.Max(t => t.ArtworkUrl),
        })
        .OrderBy(r => r.Artist).ThenBy(r => r.Year).ThenBy(r => r.Title);

    /// <summary>
    /// Visible tracks outside excluded folders, narrowed by the quick filter and, when given, to
    /// the tracks whose artist or album artist is the name (ignoring case).
    /// </summary>
    private static IQueryable<Track> CreateBrowseBaseQuery(PelvaZoDbContext context, TrackQueryFilter filter, string? artistName)
    {
        // The separator is appended to each stored excluded path, so only tracks inside that
        // folder match, not a sibling whose name merely begins the same. The exclusion test
        // ignores which library folder the exclusion belongs to.
        var separator = Path.DirectorySeparatorChar.ToString();
        var tracks = context.Tracks.AsNoTracking()
            .Where(t => !t.IsHidden && !context.ExcludedFolders.Any(e => t.FilePath.StartsWith(e.SubFolderPath + separator)));
        // Only Favorites narrows anything; TrackQueryFilter.None keeps every track.
        if (filter == TrackQueryFilter.Favorites)
            tracks = tracks.Where(t => t.IsFavorite);
        if (!string.IsNullOrWhiteSpace(artistName))
        {
            // The name is trimmed and lowercased, and both artist fields are lowercased in the
            // query, so the match is exact apart from case and outer spaces.
            var name = artistName.Trim().ToLower();
            tracks = tracks.Where(t => (t.Artist != null && t.Artist.ToLower() == name) || (t.AlbumArtist != null && t.AlbumArtist.ToLower() == name));
        }
        return tracks;
    }

    /// <summary>Case-insensitive substring match on title, artist, album artist, album or a genre.</summary>
    private static IQueryable<Track> ApplyTextQuery(IQueryable<Track> tracks, string? query)
    {
        // A null, empty or whitespace query leaves the tracks unchanged.
        if (string.IsNullOrWhiteSpace(query))
            return tracks;
        // The trimmed query is one term matched as a substring, not split into words; for example,
        // "rock" matches the genre "Punk Rock".
        var term = query.Trim().ToLower();
        return tracks.Where(t =>
            (t.Title != null && t.Title.ToLower().Contains(term)) ||
            (t.Artist != null && t.Artist.ToLower().Contains(term)) ||
            (t.AlbumArtist != null && t.AlbumArtist.ToLower().Contains(term)) ||
            (t.Album != null && t.Album.ToLower().Contains(term)) ||
            t.Genres.Any(g => g.Genre.ToLower().Contains(term)));
    }

    /// <summary>
    /// Reads a filter as the /tracks query does: each required value must be on the track (the
    /// values combine with AND), each excluded list drops a track that carries any of its values,
    /// values match exactly, and tags stand for genres, subgenres, moods, themes and instruments alike.
    /// </summary>
    private static IQueryable<Track> ApplyFilter(IQueryable<Track> tracks, LibraryFilter filter)
    {
        // Each required value adds its own Where, which is what makes the values combine with AND;
        // each excluded list is a single Where with Contains.
        foreach (var v in filter.RequiredGenres) tracks = tracks.Where(t => t.Genres.Any(g => g.Genre == v));
        if (filter.ExcludedGenres.Count > 0) { var v = filter.ExcludedGenres; tracks = tracks.Where(t => !t.Genres.Any(g => v.Contains(g.Genre))); }
        foreach (var v in filter.RequiredSubgenres) tracks = tracks.Where(t => t.Subgenres.Any(g => g.Subgenre == v));
        if (filter.ExcludedSubgenres.Count > 0) { var v = filter.ExcludedSubgenres; tracks = tracks.Where(t => !t.Subgenres.Any(g => v.Contains(g.Subgenre))); }
        foreach (var v in filter.RequiredMoods) tracks = tracks.Where(t => t.Moods.Any(m => m.Mood == v));
        if (filter.ExcludedMoods.Count > 0) { var v = filter.ExcludedMoods; tracks = tracks.Where(t => !t.Moods.Any(m => v.Contains(m.Mood))); }
        foreach (var v in filter.RequiredThemes) tracks = tracks.Where(t => t.Themes.Any(x => x.Theme == v));
        if (filter.ExcludedThemes.Count > 0) { var v = filter.ExcludedThemes; tracks = tracks.Where(t => !t.Themes.Any(x => v.Contains(x.Theme))); }
        foreach (var v in filter.RequiredInstruments) tracks = tracks.Where(t => t.Instruments.Any(i => i.Instrument == v));
        if (filter.ExcludedInstruments.Count > 0) { var v = filter.ExcludedInstruments; tracks = tracks.Where(t => !t.Instruments.Any(i => v.Contains(i.Instrument))); }
        foreach (var v in filter.RequiredTags) tracks = tracks.Where(t => t.Genres.Any(g => g.Genre == v) || t.Subgenres.Any(g => g.Subgenre == v) || t.Moods.Any(m => m.Mood == v) || t.Themes.Any(x => x.Theme == v) || t.Instruments.Any(i => i.Instrument == v));
        if (filter.ExcludedTags.Count > 0) { var v = filter.ExcludedTags; tracks = tracks.Where(t => !(t.Genres.Any(g => v.Contains(g.Genre)) || t.Subgenres.Any(g => v.Contains(g.Subgenre)) || t.Moods.Any(m => v.Contains(m.Mood)) || t.Themes.Any(x => v.Contains(x.Theme)) || t.Instruments.Any(i => v.Contains(i.Instrument)))); }
        if (filter.RequiredVocalTypes.Count > 0) { var v = filter.RequiredVocalTypes; tracks = tracks.Where(t => t.VocalCharacteristics != null && v.Contains(t.VocalCharacteristics.VocalGender)); }
        if (filter.RequiredProductionStyles.Count > 0) { var v = filter.RequiredProductionStyles; tracks = tracks.Where(t => t.ProductionStyle != null && v.Contains(t.ProductionStyle.ProductionStyle)); }
        // The range is inclusive at both ends. A track with no year fails both comparisons, so it
        // is dropped whenever a range is set.
        if (filter.EraRange is { } era) tracks = tracks.Where(t => t.Year >= era.Min && t.Year <= era.Max);
        if (filter.MinRating is { } rating) tracks = tracks.Where(t => t.UserRating >= rating);
        if (filter.PlayCountRange is { } plays) tracks = tracks.Where(t => t.PlayCount >= plays.Min && t.PlayCount <= plays.Max);
        // Combined with a play count range, both conditions must hold.
        if (filter.UnplayedOnly) tracks = tracks.Where(t => t.PlayCount == 0);
        return tracks;
    }

    /// <summary>
    /// Unknown values sort by artist. The tie-breakers always run ascending, even when the main key
    /// is descending, and end with Id, so rows that tie on every other key still come in a fixed
    /// order.
    /// </summary>
    private static IQueryable<Track> Sort(IQueryable<Track> tracks, SortOption sort, bool descending)
    {
        IOrderedQueryable<Track> By<T>(System.Linq.Expressions.Expression<Func<Track, T>> key) =>
            descending ? tracks.OrderByDescending(key) : tracks.OrderBy(key);
        var ordered = sort switch
        {
            SortOption.Title => By(t => t.Title),
            SortOption.Album => By(t => t.Album),
            SortOption.Year => By(t => t.Year),
            SortOption.Rating => By(t => t.UserRating),
            SortOption.PlayCount => By(t => t.PlayCount),
            SortOption.DateAdded => By(t => t.CreatedAt),
            SortOption.AlbumArtist => By(t => t.AlbumArtist),
            SortOption.TrackNumber => By(t => t.TrackNumber),
            SortOption.DiscNumber => By(t => t.DiscNumber),
            SortOption.Duration => By(t => t.DurationMs),
            SortOption.SkipCount => By(t => t.SkipCount),
            SortOption.CompletedCount => By(t => t.CompletedCount),
            SortOption.LastPlayed => By(t => t.LastPlayedAt),
            SortOption.Bpm => By(t => t.Bpm),
            SortOption.Energy => By(t => t.EnergyLevel),
            SortOption.FileFormat => By(t => t.FileFormat),
            SortOption.Bitrate => By(t => t.Bitrate),
            SortOption.FileSize => By(t => t.FileSizeBytes),
            SortOption.SampleRate => By(t => t.SampleRate),
            SortOption.TotalListenTime => By(t => t.TotalPlayDurationMs),
            _ => By(t => t.Artist),
        };
        return ordered.ThenBy(t => t.Artist).ThenBy(t => t.Album).ThenBy(t => t.DiscNumber).ThenBy(t => t.TrackNumber).ThenBy(t => t.Id);
    }

    /// <summary>
    /// Maps the column onto the matching SortOption, using Artist for any other column, and sorts
    /// descending only for Descending.
    /// </summary>
    private static IQueryable<Track> ApplyTrackSort(IQueryable<Track> tracks, TrackSortColumn column, TrackSortDirection direction) =>
        Sort(tracks, column switch
        {
            TrackSortColumn.Title => SortOption.Title,
            TrackSortColumn.Album => SortOption.Album,
            TrackSortColumn.Year => SortOption.Year,
            TrackSortColumn.PlayCount => SortOption.PlayCount,
            TrackSortColumn.DateAdded => SortOption.DateAdded,
            _ => SortOption.Artist,
        }, direction == TrackSortDirection.Descending);

    /// <summary>
    /// Merges spellings that clean to the same tag ("Hip-Hop", "hip-hop"), adding their counts
    /// under the most used spelling, most used first.
    /// </summary>
    private static IReadOnlyList<FacetBrowseResult> BuildNormalizedFacetResults(IEnumerable<(string Key, int Count)> counts, string tagType) => counts
        .Where(c => !string.IsNullOrWhiteSpace(c.Key))
        .GroupBy(c => TagNormalizationDefaults.Clean(c.Key))
        .Select(g => new FacetBrowseResult(g.OrderByDescending(c => c.Count).First().Key, g.Sum(c => c.Count)))
        .OrderByDescending(r => r.Count).ThenBy(r => r.Value, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Semantic tags come only from matched tracks that are also in trackIds, the visible tracks
    /// outside excluded folders.
    /// </summary>
    private Task<IReadOnlyList<FacetBrowseResult>> AppendSemanticGenreFacetResultsAsync(
        PelvaZoDbContext context, IReadOnlyList<FacetBrowseResult> results, IQueryable<int> trackIds, string? query, CancellationToken ct) =>
        AppendSemanticFacetResultsAsync(results, query, ct, async ids => (await context.TrackGenres
            .Where(g => ids.Contains(g.TrackId) && trackIds.Contains(g.TrackId))
            .Select(g => new { g.TrackId, Tag = g.Genre }).ToListAsync(ct)).Select(x => (x.TrackId, x.Tag)).ToList());

    /// <summary>
    /// The mood counterpart of the genre reader: tags of matched tracks that are also in trackIds.
    /// </summary>
    private Task<IReadOnlyList<FacetBrowseResult>> AppendSemanticMoodFacetResultsAsync(
        PelvaZoDbContext context, IReadOnlyList<FacetBrowseResult> results, IQueryable<int> trackIds, string? query, CancellationToken ct) =>
        AppendSemanticFacetResultsAsync(results, query, ct, async ids => (await context.TrackMoods
            .Where(m => ids.Contains(m.TrackId) && trackIds.Contains(m.TrackId))
            .Select(m => new { m.TrackId, Tag = m.Mood }).ToListAsync(ct)).Select(x => (x.TrackId, x.Tag)).ToList());

    /// <summary>
    /// For a query of three or more characters, adds the tags of semantically matching tracks
    /// that the text match did not find, marked as semantic, each with its best track score.
    /// </summary>
    private async Task<IReadOnlyList<FacetBrowseResult>> AppendSemanticFacetResultsAsync(
        IReadOnlyList<FacetBrowseResult> results, string? query, CancellationToken ct,
        Func<List<int>, Task<List<(int TrackId, string Tag)>>> tagsOf)
    {
        // The score cut here is the same MinSemanticScore used by the track and album searches.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 3)
            return results;
        var matches = (await _semanticTrackSearchService.FindMatchesAsync(query, maxResults: 40, ct))
            .Where(m => m.Score >= MinSemanticScore).ToList();
        if (matches.Count == 0)
            return results;
        // Each track keeps its best score; the keys are the track ids handed to tagsOf, so the
        // score lookup below cannot miss.
        var scores = matches.GroupBy(m => m.TrackId).ToDictionary(g => g.Key, g => g.Max(m => m.Score));
        // Existing facets are compared in cleaned form, so a spelling variant of a listed tag is
        // not added again.
        var known = results.Select(r => TagNormalizationDefaults.Clean(r.Value)).ToHashSet();
        // Each new tag counts its distinct matching tracks, is labelled "Related", and is scored
        // by its best track. The new tags go after the text facets, highest score first.
        var extra = (await tagsOf(scores.Keys.ToList()))
            .Where(x => !string.IsNullOrWhiteSpace(x.Tag) && !known.Contains(TagNormalizationDefaults.Clean(x.Tag)))
            .GroupBy(x => TagNormalizationDefaults.Clean(x.Tag))
            .Select(g => new FacetBrowseResult(g.First().Tag, g.Select(x => x.TrackId).Distinct().Count(), true, "Related",
                null, g.Max(x => scores[x.TrackId])))
            .OrderByDescending(r => r.SemanticScore);
        return results.Concat(extra).ToList();
    }
}
