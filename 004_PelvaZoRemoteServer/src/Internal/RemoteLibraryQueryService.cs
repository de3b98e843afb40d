/*
 * Answers remote clients' library questions in two ways: some methods query the track table
 * directly through a short-lived EF Core context made per call, and the rest hand the request to
 * the browse service and turn its domain results into contract records through
 * RemoteLibraryDtoMapper. The direct queries leave out hidden tracks. Album and artist listings
 * group on the same keys as their count methods. Folder operations first load the server's folder
 * tree and turn the client's folder key into an absolute path with RemoteFolderKeyCodec. An
 * unknown key ends the call with null or false before the browse service is asked to do anything.
 */
using System.Linq;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>EF-Core-backed query service for remote clients. It mirrors the browse service, resolves
/// folder keys against the server's own folder tree, and returns only the small record types.</summary>
internal sealed class RemoteLibraryQueryService(
    IDbContextFactory<PelvaZoDbContext> factory,
    ILibraryBrowseService browse) : IRemoteLibraryQueryService
{
    /// <summary>
    /// Counts visible tracks with the same IsHidden condition as GetTracksPageAsync, so a client
    /// can work out the page count, e.g. 1,201 tracks at 100 per page gives 13 pages.
    /// </summary>
    public async Task<int> GetTrackCountAsync(CancellationToken ct)
    {
        // The context is created per call and disposed when the method returns; AsNoTracking skips
        // change tracking because nothing here is saved.
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Tracks.AsNoTracking().Where(t => !t.IsHidden).CountAsync(ct);
    }

    /// <summary>
    /// The page number is 1-based: page 1 skips nothing, and page 3 with pageSize 50 skips 100 rows
    /// and returns rows 101 to 150.
    /// </summary>
    public async Task<IReadOnlyList<TrackDto>> GetTracksPageAsync(int page, int pageSize, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // The ordering ends on Id so that tracks equal on artist, album, disc and number keep a
        // fixed order, and consecutive pages neither repeat nor drop rows.
        List<Track> tracks = await db.Tracks
            .AsNoTracking()
            .Where(t => !t.IsHidden)
            .OrderBy(t => t.Artist).ThenBy(t => t.Album).ThenBy(t => t.DiscNumber).ThenBy(t => t.TrackNumber).ThenBy(t => t.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // Mapping to TrackDto runs in memory after the rows are loaded, so the mapper is never
        // translated to SQL.
        return tracks.Select(RemoteLibraryDtoMapper.ToTrackDto).ToList();
    }

    /// <summary>
    /// Builds one query in a fixed order: text search and filter narrow it, the total is counted,
    /// then sorting and paging are applied.
    /// </summary>
    public async Task<PagedResult<TrackDto>> QueryTracksAsync(TrackQueryDto query, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var tracks = db.Tracks.AsNoTracking().Where(track => !track.IsHidden);
        tracks = ApplyTextQuery(tracks, query.Query);
        tracks = ApplyFilter(tracks, RemoteLibraryDtoMapper.ToDomain(query.Filter));

        // Counting before sort and paging makes the total the full match count, e.g. 230 matching
        // tracks with PageSize 50 report 230 whichever page is asked for.
        int total = await tracks.CountAsync(ct);
        // Enum.Parse needs the exact name of a SortOption member and throws an ArgumentException
        // for any other string.
        tracks = ApplySort(tracks, Enum.Parse<SortOption>(query.Sort), query.SortDescending);

        // Paging uses the same 1-based arithmetic as GetTracksPageAsync.
        var pageTracks = await tracks
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync(ct);

        return new PagedResult<TrackDto>(
            pageTracks.Select(RemoteLibraryDtoMapper.ToTrackDto).ToList(),
            query.Page,
            query.PageSize,
            total);
    }

    /// <summary>
    /// Unlike the listing methods, this lookup has no IsHidden condition, so a track is found by id
    /// even when it is hidden; a missing id yields null.
    /// </summary>
    public async Task<TrackDto?> GetTrackAsync(int trackId, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        Track? track = await db.Tracks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == trackId, ct);
        return track is null ? null : RemoteLibraryDtoMapper.ToTrackDto(track);
    }

    /// <summary>
    /// A null from the browse service passes straight through as null instead of being mapped.
    /// </summary>
    public async Task<BrowseTrackDto?> GetTrackDetailsAsync(int trackId, CancellationToken ct)
    {
        Track? track = await browse.GetTrackWithFullDetailsAsync(trackId, ct);
        return track is null ? null : RemoteLibraryDtoMapper.ToBrowseTrackDto(track);
    }

    /// <summary>
    /// Text, filter, sort and the optional result cap all go to the browse service; only the sort
    /// name is parsed here, with the same Enum.Parse rule as QueryTracksAsync.
    /// </summary>
    public async Task<IReadOnlyList<TrackSearchResultDto>> SearchTracksAsync(TrackQueryDto query, int? maxResults, CancellationToken ct)
    {
        var results = await browse.SearchTracksAsync(
            query.Query,
            RemoteLibraryDtoMapper.ToDomain(query.Filter),
            Enum.Parse<SortOption>(query.Sort),
            query.SortDescending,
            maxResults,
            ct);
        return results.Select(RemoteLibraryDtoMapper.ToDto).ToList();
    }

    /// <summary>
    /// An album is identified by its title plus AlbumArtist, falling back to Artist and then to "".
    /// For example, two tracks titled "Live", one with AlbumArtist "X" and one with only Artist
    /// "Y", count as two albums.
    /// </summary>
    public async Task<int> GetAlbumCountAsync(CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Tracks.AsNoTracking()
            .Where(t => !t.IsHidden && t.Album != null && t.Album != "")
            .Select(t => new { Title = t.Album, Artist = t.AlbumArtist ?? t.Artist ?? "" })
            .Distinct()
            .CountAsync(ct);
    }

    /// <summary>
    /// Groups on the same key and conditions as GetAlbumCountAsync so the count agrees with the
    /// pages. Year is the smallest track year in the group, and groups are ordered by artist, then
    /// title.
    /// </summary>
    public async Task<IReadOnlyList<AlbumDto>> GetAlbumsPageAsync(int page, int pageSize, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var groups = await db.Tracks.AsNoTracking()
            .Where(t => !t.IsHidden && t.Album != null && t.Album != "")
            .GroupBy(t => new { Title = t.Album!, Artist = t.AlbumArtist ?? t.Artist ?? "" })
            .Select(g => new { g.Key.Title, g.Key.Artist, Year = g.Min(x => x.Year), TrackCount = g.Count() })
            .OrderBy(g => g.Artist).ThenBy(g => g.Title)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // The album id is encoded from the same title and artist pair that formed the group key.
        return groups.Select(r => new AlbumDto(AlbumIdCodec.Encode(r.Title, r.Artist), r.Title, r.Artist, r.Year, r.TrackCount)).ToList();
    }

    /// <summary>
    /// An artist is the AlbumArtist when it is not null, otherwise the Artist. Because ?? only
    /// replaces null, a track with AlbumArtist "" and Artist "Z" gives "" and is left out rather
    /// than counted under "Z".
    /// </summary>
    public async Task<int> GetArtistCountAsync(CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Tracks.AsNoTracking()
            .Where(t => !t.IsHidden)
            .Select(t => t.AlbumArtist ?? t.Artist ?? "")
            .Where(a => a != "")
            .Distinct()
            .CountAsync(ct);
    }

    /// <summary>
    /// Uses the same artist key as GetArtistCountAsync. TrackCount counts every visible track under
    /// the key, while AlbumCount counts only distinct non-empty album titles, so loose singles add
    /// tracks but no albums.
    /// </summary>
    public async Task<IReadOnlyList<ArtistDto>> GetArtistsPageAsync(int page, int pageSize, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var groups = await db.Tracks.AsNoTracking()
            .Where(t => !t.IsHidden)
            .Select(t => new { Artist = t.AlbumArtist ?? t.Artist ?? "", Album = t.Album ?? "" })
            .Where(x => x.Artist != "")
            .GroupBy(x => x.Artist)
            .Select(g => new { Name = g.Key, TrackCount = g.Count(), AlbumCount = g.Select(x => x.Album).Where(a => a != "").Distinct().Count() })
            .OrderBy(g => g.Name)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // The id is the name URI-escaped, e.g. "AC/DC" becomes "AC%2FDC", so it can travel in a
        // path segment.
        return groups.Select(r => new ArtistDto(Uri.EscapeDataString(r.Name), r.Name, r.AlbumCount, r.TrackCount)).ToList();
    }

    /// <summary>
    /// The optional text query and filter are passed to the browse service unchanged apart from
    /// converting the filter to its domain form.
    /// </summary>
    public async Task<IReadOnlyList<ArtistSummaryDto>> GetArtistSummariesAsync(string? query, LibraryFilterDto? filter, CancellationToken ct)
    {
        var summaries = await browse.GetArtistsAsync(query, RemoteLibraryDtoMapper.ToDomain(filter), ct);
        return summaries.Select(RemoteLibraryDtoMapper.ToDto).ToList();
    }

    public async Task<IReadOnlyList<AlbumSummaryDto>> GetAlbumSummariesAsync(string? query, string? artistName, LibraryFilterDto? filter, CancellationToken ct)
    {
        var summaries = await browse.GetAlbumsAsync(query, artistName, RemoteLibraryDtoMapper.ToDomain(filter), ct);
        return summaries.Select(RemoteLibraryDtoMapper.ToDto).ToList();
    }

    /// <summary>
    /// The track-list methods below each pass their key to the matching browse method and map every
    /// result to BrowseTrackDto.
    /// </summary>
    public async Task<IReadOnlyList<BrowseTrackDto>> GetTracksByAlbumAsync(string title, string artist, CancellationToken ct)
    {
        var tracks = await browse.GetTracksByAlbumAsync(title, artist, ct);
        return tracks.Select(RemoteLibraryDtoMapper.ToBrowseTrackDto).ToList();
    }

    public async Task<IReadOnlyList<BrowseTrackDto>> GetTracksByArtistAsync(string artist, CancellationToken ct)
    {
        var tracks = await browse.GetTracksByArtistAsync(artist, ct);
        return tracks.Select(RemoteLibraryDtoMapper.ToBrowseTrackDto).ToList();
    }

    public async Task<IReadOnlyList<BrowseTrackDto>> GetTracksByGenreAsync(string genre, CancellationToken ct)
    {
        var tracks = await browse.GetTracksByGenreAsync(genre, ct);
        return tracks.Select(RemoteLibraryDtoMapper.ToBrowseTrackDto).ToList();
    }

    public async Task<IReadOnlyList<BrowseTrackDto>> GetTracksByMoodAsync(string mood, CancellationToken ct)
    {
        var tracks = await browse.GetTracksByMoodAsync(mood, ct);
        return tracks.Select(RemoteLibraryDtoMapper.ToBrowseTrackDto).ToList();
    }

    /// <summary>
    /// The key is resolved with no library folder id. A null path returns null, so the caller can
    /// tell an unknown folder apart from a known folder that holds no tracks.
    /// </summary>
    public async Task<IReadOnlyList<BrowseTrackDto>?> GetTracksByFolderAsync(string folderKey, CancellationToken ct)
    {
        var roots = await browse.GetFolderTreeAsync(ct);
        var absolutePath = RemoteFolderKeyCodec.Resolve(roots, folderKey, null);
        if (absolutePath is null)
        {
            return null;
        }

        var tracks = await browse.GetTracksByFolderAsync(absolutePath, ct);
        return tracks.Select(RemoteLibraryDtoMapper.ToBrowseTrackDto).ToList();
    }

    /// <summary>
    /// Facet listings take an optional text query, which goes to the browse service as given.
    /// </summary>
    public async Task<IReadOnlyList<FacetBrowseResultDto>> GetGenreFacetsAsync(string? query, CancellationToken ct)
    {
        var facets = await browse.GetGenreFacetsAsync(query, ct);
        return facets.Select(RemoteLibraryDtoMapper.ToDto).ToList();
    }

    public async Task<IReadOnlyList<FacetBrowseResultDto>> GetMoodFacetsAsync(string? query, CancellationToken ct)
    {
        var facets = await browse.GetMoodFacetsAsync(query, ct);
        return facets.Select(RemoteLibraryDtoMapper.ToDto).ToList();
    }

    public async Task<IReadOnlyList<FacetGroupDto>> GetTrackFacetsAsync(LibraryFilterDto? filter, string? query, CancellationToken ct)
    {
        var groups = await browse.GetTrackFacetsAsync(RemoteLibraryDtoMapper.ToDomain(filter), query, ct);
        return groups.Select(RemoteLibraryDtoMapper.ToDto).ToList();
    }

    /// <summary>
    /// The browse service's task is returned directly because its result already has the contract
    /// type and needs no mapping.
    /// </summary>
    public Task<IReadOnlyList<string>> GetAvailableValuesAsync(string dimension, CancellationToken ct)
    {
        return browse.GetAvailableValuesAsync(dimension, ct);
    }

    /// <summary>
    /// Each root is mapped by the mapper, which also receives that root's nested nodes as part of
    /// the node.
    /// </summary>
    public async Task<IReadOnlyList<FolderNodeDto>> GetFolderTreeAsync(CancellationToken ct)
    {
        var roots = await browse.GetFolderTreeAsync(ct);
        return roots.Select(RemoteLibraryDtoMapper.ToDto).ToList();
    }

    /// <summary>
    /// The key is resolved within the given library folder. False means nothing was changed; true
    /// is returned only after the browse service's exclusion has completed.
    /// </summary>
    public async Task<bool> ExcludeFolderAsync(int libraryFolderId, string folderKey, CancellationToken ct)
    {
        var absolutePath = RemoteFolderKeyCodec.Resolve(await browse.GetFolderTreeAsync(ct), folderKey, libraryFolderId);
        if (absolutePath is null)
        {
            return false;
        }

        await browse.ExcludeFolderAsync(libraryFolderId, absolutePath, ct);
        return true;
    }

    /// <summary>
    /// Works like ExcludeFolderAsync but calls the browse service's include operation.
    /// </summary>
    public async Task<bool> IncludeFolderAsync(int libraryFolderId, string folderKey, CancellationToken ct)
    {
        var absolutePath = RemoteFolderKeyCodec.Resolve(await browse.GetFolderTreeAsync(ct), folderKey, libraryFolderId);
        if (absolutePath is null)
        {
            return false;
        }

        await browse.IncludeFolderAsync(libraryFolderId, absolutePath, ct);
        return true;
    }

    public async Task<ArtistDetailsResponseDto> GetArtistDetailsAsync(string artist, CancellationToken ct)
    {
        // An artist no visible track carries gets empty details (no tracks), which the API answers
        // with 404.
        ArtistDetailsDto details = await browse.GetArtistDetailsAsync(artist, ct)
            ?? new ArtistDetailsDto(artist, null, 0, 0, 0, 0, [], [], [], [], null, null, []);
        // The mapper receives either the real details or the empty placeholder, so this method
        // never returns null.
        return RemoteLibraryDtoMapper.ToDto(details);
    }

    public async Task<AlbumDetailsResponseDto> GetAlbumDetailsAsync(string title, string artist, CancellationToken ct)
    {
        // Likewise an album with no visible tracks gets empty details.
        AlbumDetailsDto details = await browse.GetAlbumDetailsAsync(title, artist, ct)
            ?? new AlbumDetailsDto(title, artist, null, null, [], [], [], null, null, null, null, []);
        return RemoteLibraryDtoMapper.ToDto(details);
    }

    /// <summary>
    /// The track id goes to the browse service unchecked, and every recommendation is mapped to
    /// SimilarTrackDto.
    /// </summary>
    public async Task<IReadOnlyList<SimilarTrackDto>> GetSimilarTracksAsync(int trackId, CancellationToken ct)
    {
        var recommendations = await browse.GetSimilarTracksAsync(trackId, ct);
        return recommendations.Select(RemoteLibraryDtoMapper.ToDto).ToList();
    }

    /// <summary>
    /// Picks the visible track with the lowest Id whose Artist or AlbumArtist equals the name
    /// exactly. Casting to int? makes FirstOrDefaultAsync give null rather than 0 when no track
    /// matches.
    /// </summary>
    public async Task<int?> GetArtistThumbnailTrackIdAsync(string artist, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);

        return await db.Tracks
            .AsNoTracking()
            .Where(track => !track.IsHidden && (track.Artist == artist || track.AlbumArtist == artist))
            .OrderBy(track => track.Id)
            .Select(track => (int?)track.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Blank or null text leaves the query unchanged. Otherwise a track matches when the text
    /// appears inside any of its four text fields or any genre, mood, theme or subgenre entry.
    /// </summary>
    private static IQueryable<Track> ApplyTextQuery(IQueryable<Track> query, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return query;
        }

        // The search text is trimmed and lower-cased once in memory, while each column is
        // lower-cased inside the query. So " Rock " matches the genre "Progressive Rock".
        var normalized = text.Trim().ToLowerInvariant();
        return query.Where(track =>
            (track.Title != null && track.Title.ToLower().Contains(normalized)) ||
            (track.Artist != null && track.Artist.ToLower().Contains(normalized)) ||
            (track.Album != null && track.Album.ToLower().Contains(normalized)) ||
            (track.AlbumArtist != null && track.AlbumArtist.ToLower().Contains(normalized)) ||
            track.Genres.Any(item => item.Genre.ToLower().Contains(normalized)) ||
            track.Moods.Any(item => item.Mood.ToLower().Contains(normalized)) ||
            track.Themes.Any(item => item.Theme.ToLower().Contains(normalized)) ||
            track.Subgenres.Any(item => item.Subgenre.ToLower().Contains(normalized)));
    }

    /// <summary>
    /// Each required value adds its own Where clause, so all must hold: RequiredGenres {Rock, Jazz}
    /// keeps only tracks tagged with both. An excluded list drops a track that carries any one of
    /// its values.
    /// </summary>
    private static IQueryable<Track> ApplyFilter(IQueryable<Track> query, LibraryFilter filter)
    {
        foreach (var genre in filter.RequiredGenres)
        {
            // The lambda captures this local, which holds the current loop value.
            var value = genre;
            query = query.Where(track => track.Genres.Any(item => item.Genre == value));
        }

        if (filter.ExcludedGenres.Count > 0)
        {
            query = query.Where(track => !track.Genres.Any(item => filter.ExcludedGenres.Contains(item.Genre)));
        }

        foreach (var subgenre in filter.RequiredSubgenres)
        {
            var value = subgenre;
            query = query.Where(track => track.Subgenres.Any(item => item.Subgenre == value));
        }

        if (filter.ExcludedSubgenres.Count > 0)
        {
            query = query.Where(track => !track.Subgenres.Any(item => filter.ExcludedSubgenres.Contains(item.Subgenre)));
        }

        foreach (var mood in filter.RequiredMoods)
        {
            var value = mood;
            query = query.Where(track => track.Moods.Any(item => item.Mood == value));
        }

        if (filter.ExcludedMoods.Count > 0)
        {
            query = query.Where(track => !track.Moods.Any(item => filter.ExcludedMoods.Contains(item.Mood)));
        }

        foreach (var theme in filter.RequiredThemes)
        {
            var value = theme;
            query = query.Where(track => track.Themes.Any(item => item.Theme == value));
        }

        if (filter.ExcludedThemes.Count > 0)
        {
            query = query.Where(track => !track.Themes.Any(item => filter.ExcludedThemes.Contains(item.Theme)));
        }

        foreach (var instrument in filter.RequiredInstruments)
        {
            var value = instrument;
            query = query.Where(track => track.Instruments.Any(item => item.Instrument == value));
        }

        if (filter.ExcludedInstruments.Count > 0)
        {
            query = query.Where(track => !track.Instruments.Any(item => filter.ExcludedInstruments.Contains(item.Instrument)));
        }

        // A required tag matches when any of the five tag collections holds it, but every required
        // tag must match somewhere.
        foreach (var tag in filter.RequiredTags)
        {
            var currentTag = tag;
            query = query.Where(track =>
                track.Genres.Any(item => item.Genre == currentTag) ||
                track.Subgenres.Any(item => item.Subgenre == currentTag) ||
                track.Moods.Any(item => item.Mood == currentTag) ||
                track.Themes.Any(item => item.Theme == currentTag) ||
                track.Instruments.Any(item => item.Instrument == currentTag));
        }

        // A track is dropped if an excluded tag appears in any of its five tag collections.
        if (filter.ExcludedTags.Count > 0)
        {
            query = query.Where(track =>
                !track.Genres.Any(item => filter.ExcludedTags.Contains(item.Genre)) &&
                !track.Subgenres.Any(item => filter.ExcludedTags.Contains(item.Subgenre)) &&
                !track.Moods.Any(item => filter.ExcludedTags.Contains(item.Mood)) &&
                !track.Themes.Any(item => filter.ExcludedTags.Contains(item.Theme)) &&
                !track.Instruments.Any(item => filter.ExcludedTags.Contains(item.Instrument)));
        }

        // When any vocal type is required, tracks with no VocalCharacteristics record are dropped.
        if (filter.RequiredVocalTypes.Count > 0)
        {
            query = query.Where(track => track.VocalCharacteristics != null && filter.RequiredVocalTypes.Contains(track.VocalCharacteristics.VocalGender));
        }

        // Likewise, tracks with no ProductionStyle record are dropped when any production style is
        // required.
        if (filter.RequiredProductionStyles.Count > 0)
        {
            query = query.Where(track => track.ProductionStyle != null && filter.RequiredProductionStyles.Contains(track.ProductionStyle.ProductionStyle));
        }

        // Both bounds are inclusive, so a range of 1990 to 1999 keeps tracks from 1990 and from
        // 1999.
        if (filter.EraRange is { } eraRange)
        {
            var eraMin = eraRange.Min;
            var eraMax = eraRange.Max;
            query = query.Where(track => track.Year >= eraMin && track.Year <= eraMax);
        }

        if (filter.MinRating.HasValue)
        {
            query = query.Where(track => track.UserRating >= filter.MinRating);
        }

        // Both bounds are inclusive. The range and UnplayedOnly are applied independently, so both
        // must hold when both are set.
        if (filter.PlayCountRange is { } playsRange)
        {
            var playsMin = playsRange.Min;
            var playsMax = playsRange.Max;
            query = query.Where(track => track.PlayCount >= playsMin && track.PlayCount <= playsMax);
        }

        if (filter.UnplayedOnly)
        {
            query = query.Where(track => track.PlayCount == 0);
        }

        return query;
    }

    /// <summary>
    /// The local function flips each field's natural direction when sortDescending is set. Counts,
    /// dates, ratings and sizes naturally put the highest first, while text and numbering naturally
    /// run ascending. For example, Year with sortDescending false lists newest first, and with true
    /// lists oldest first.
    /// </summary>
    private static IQueryable<Track> ApplySort(IQueryable<Track> query, SortOption sort, bool sortDescending)
    {
        bool Descending(bool naturalDescending) => sortDescending ? !naturalDescending : naturalDescending;

        // Any SortOption without its own arm falls to the last arm, which orders by artist, album
        // and track number. Title falls back to FilePath when it is null.
        IOrderedQueryable<Track> ordered = sort switch
        {
            SortOption.Title => Descending(false) ? query.OrderByDescending(track => track.Title ?? track.FilePath) : query.OrderBy(track => track.Title ?? track.FilePath),
            SortOption.Album => Descending(false) ? query.OrderByDescending(track => track.Album).ThenByDescending(track => track.TrackNumber) : query.OrderBy(track => track.Album).ThenBy(track => track.TrackNumber),
            SortOption.Year => Descending(true) ? query.OrderByDescending(track => track.Year) : query.OrderBy(track => track.Year),
            SortOption.Rating => Descending(true) ? query.OrderByDescending(track => track.UserRating) : query.OrderBy(track => track.UserRating),
            SortOption.PlayCount => Descending(true) ? query.OrderByDescending(track => track.PlayCount) : query.OrderBy(track => track.PlayCount),
            SortOption.DateAdded => Descending(true) ? query.OrderByDescending(track => track.CreatedAt) : query.OrderBy(track => track.CreatedAt),
            SortOption.AlbumArtist => Descending(false) ? query.OrderByDescending(track => track.AlbumArtist) : query.OrderBy(track => track.AlbumArtist),
            SortOption.TrackNumber => Descending(false) ? query.OrderByDescending(track => track.TrackNumber) : query.OrderBy(track => track.TrackNumber),
            SortOption.DiscNumber => Descending(false) ? query.OrderByDescending(track => track.DiscNumber) : query.OrderBy(track => track.DiscNumber),
            SortOption.Duration => Descending(true) ? query.OrderByDescending(track => track.DurationMs) : query.OrderBy(track => track.DurationMs),
            SortOption.SkipCount => Descending(true) ? query.OrderByDescending(track => track.SkipCount) : query.OrderBy(track => track.SkipCount),
            SortOption.CompletedCount => Descending(true) ? query.OrderByDescending(track => track.CompletedCount) : query.OrderBy(track => track.CompletedCount),
            SortOption.LastPlayed => Descending(true) ? query.OrderByDescending(track => track.LastPlayedAt) : query.OrderBy(track => track.LastPlayedAt),
            SortOption.Bpm => Descending(false) ? query.OrderByDescending(track => track.Bpm) : query.OrderBy(track => track.Bpm),
            SortOption.Energy => Descending(true) ? query.OrderByDescending(track => track.EnergyLevel) : query.OrderBy(track => track.EnergyLevel),
            SortOption.FileFormat => Descending(false) ? query.OrderByDescending(track => track.FileFormat) : query.OrderBy(track => track.FileFormat),
            SortOption.Bitrate => Descending(true) ? query.OrderByDescending(track => track.Bitrate) : query.OrderBy(track => track.Bitrate),
            SortOption.FileSize => Descending(true) ? query.OrderByDescending(track => track.FileSizeBytes) : query.OrderBy(track => track.FileSizeBytes),
            SortOption.SampleRate => Descending(true) ? query.OrderByDescending(track => track.SampleRate) : query.OrderBy(track => track.SampleRate),
            SortOption.TotalListenTime => Descending(true) ? query.OrderByDescending(track => track.TotalPlayDurationMs) : query.OrderBy(track => track.TotalPlayDurationMs),
            _ => Descending(false) ? query.OrderByDescending(track => track.Artist).ThenByDescending(track => track.Album).ThenByDescending(track => track.TrackNumber) : query.OrderBy(track => track.Artist).ThenBy(track => track.Album).ThenBy(track => track.TrackNumber)
        };

        // The final tie-break on Id is always ascending, whatever the chosen direction, so equal
        // sort values keep a stable order across pages.
        return ordered.ThenBy(track => track.Id);
    }
}
