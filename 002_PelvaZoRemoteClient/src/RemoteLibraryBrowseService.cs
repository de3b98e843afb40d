/*
 * Maps each browse query of the library interface onto an HTTP call to the server and converts the
 * returned DTOs to domain models through RemoteLibraryBrowseMapper. List and facet queries turn
 * the text query, sort and LibraryFilter into a key/value list with BuildQuery, TextQuery and Add.
 * WithQuery then escapes that list and appends it to the path. Single-item lookups escape a name
 * or id straight into the path instead. A null response becomes an empty list for list calls and
 * null for track details, and it raises an exception for artist and album details. The two folder
 * exclusion calls are the only writes, and they send a JSON body.
 */
using System.Globalization;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

/// <summary>
/// Implements <see cref="ILibraryBrowseService"/> over the server's <c>/api/v1</c> endpoints,
/// so browsing works unchanged in remote mode. Reads go through <see cref="RemoteClient"/>.
/// </summary>
public sealed class RemoteLibraryBrowseService : ILibraryBrowseService
{
    /// <summary>
    /// Shared transport for every call here; the constructor rejects null, so methods use it
    /// without checks.
    /// </summary>
    private readonly RemoteClient _client;
    /// <summary>
    /// Stays null when no builder is passed. It goes to the mapper with every track mapping, which
    /// is how a track can get a stream URL.
    /// </summary>
    private readonly Func<int, Uri>? _streamUriBuilder;
    /// <summary>
    /// Optional artwork resolver, passed to the mapper for tracks, artists, albums and detail
    /// responses alike.
    /// </summary>
    private readonly Func<string, Uri>? _artworkUriBuilder;

    /// <param name="streamUriBuilder">
    /// Optional resolver for each track's originating server stream URL (<see cref="Track.StreamUri"/>),
    /// so downloads work in remote mode. Pass <c>null</c> to leave <see cref="Track.StreamUri"/> unset.
    /// </param>
    /// <param name="artworkUriBuilder">
    /// Optional resolver for album/artist cover artwork (<see cref="AlbumSummary.ArtworkUri"/>).
    /// </param>
    public RemoteLibraryBrowseService(
        RemoteClient client,
        Func<int, Uri>? streamUriBuilder = null,
        Func<string, Uri?>? artworkUriBuilder = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _streamUriBuilder = streamUriBuilder;
        _artworkUriBuilder = artworkUriBuilder;
    }

    /// <summary>
    /// Unlike the other list queries, search always sends sort and sortDescending, because the
    /// non-nullable SortOption converts to a set SortOption? in BuildQuery.
    /// </summary>
    public async Task<IReadOnlyList<TrackSearchResult>> SearchTracksAsync(
        string? query,
        LibraryFilter? filter = null,
        SortOption sort = SortOption.Title,
        bool sortDescending = false,
        int? maxResults = null,
        CancellationToken cancellationToken = default)
    {
        // Parameter order is text query, then sort, then filter entries, with maxResults appended
        // last.
        var parameters = BuildQuery(query, filter, sort, sortDescending);
        // Without maxResults no limit parameter is sent.
        if (maxResults.HasValue)
        {
            parameters.Add(new KeyValuePair<string, string>(
                "maxResults", maxResults.Value.ToString(CultureInfo.InvariantCulture)));
        }

        // A null deserialized body is tolerated here and below by falling back to an empty list
        // instead of failing.
        var dtos = await _client.GetJsonAsync<IReadOnlyList<TrackSearchResultDto>>(
            WithQuery("/api/v1/library/tracks/search", parameters), cancellationToken).ConfigureAwait(false);
        // ToList materializes the mapping once, so callers get a concrete list rather than a lazy
        // sequence that would map again on each enumeration.
        return dtos?.Select(dto => RemoteLibraryBrowseMapper.ToDomain(dto, _streamUriBuilder, _artworkUriBuilder)).ToList()
               ?? new List<TrackSearchResult>();
    }

    public async Task<IReadOnlyList<ArtistSummary>> GetArtistsAsync(
        string? query = null,
        LibraryFilter? filter = null,
        CancellationToken cancellationToken = default)
    {
        // Artists take only the text query and filter, with no sort or limit parameters.
        var dtos = await _client.GetJsonAsync<IReadOnlyList<ArtistSummaryDto>>(
            WithQuery("/api/v1/library/artists", BuildQuery(query, filter)),
            cancellationToken).ConfigureAwait(false);
        // Artist and album mappings receive the HTTP client's base address instead of the stream
        // URI builder, alongside the artwork resolver.
        return dtos?.Select(dto => RemoteLibraryBrowseMapper.ToDomain(dto, _client.Http.BaseAddress, _artworkUriBuilder)).ToList()
               ?? new List<ArtistSummary>();
    }

    public async Task<IReadOnlyList<AlbumSummary>> GetAlbumsAsync(
        string? query = null,
        string? artistName = null,
        LibraryFilter? filter = null,
        CancellationToken cancellationToken = default)
    {
        // The artistName filter goes after the text and filter parameters; Add drops it when it is
        // null or blank, which lists albums across all artists.
        var parameters = BuildQuery(query, filter);
        Add(parameters, "artistName", artistName);

        var dtos = await _client.GetJsonAsync<IReadOnlyList<AlbumSummaryDto>>(
            WithQuery("/api/v1/library/albums", parameters), cancellationToken).ConfigureAwait(false);
        return dtos?.Select(dto => RemoteLibraryBrowseMapper.ToDomain(dto, _client.Http.BaseAddress, _artworkUriBuilder)).ToList()
               ?? new List<AlbumSummary>();
    }

    public Task<IReadOnlyList<Track>> GetTracksByAlbumAsync(
        string albumTitle,
        string artistName,
        CancellationToken cancellationToken = default)
    {
        // The album is addressed by an id that RemoteAlbumId.Encode derives from the title and
        // artist pair. GetAlbumDetailsAsync builds the same id, so both calls name the album the
        // same way.
        var id = RemoteAlbumId.Encode(albumTitle, artistName);
        return GetTracksAsync($"/api/v1/albums/{id}/tracks", cancellationToken);
    }

    /// <summary>
    /// Names go into the path through Uri.EscapeDataString, so a name with a slash or space stays
    /// one path segment. For example, "AC/DC" becomes "AC%2FDC".
    /// </summary>
    public Task<IReadOnlyList<Track>> GetTracksByArtistAsync(
        string artistName,
        CancellationToken cancellationToken = default)
        => GetTracksAsync($"/api/v1/artists/{Uri.EscapeDataString(artistName)}/tracks", cancellationToken);

    public Task<IReadOnlyList<Track>> GetTracksByGenreAsync(
        string genre,
        CancellationToken cancellationToken = default)
        => GetTracksAsync($"/api/v1/library/genres/{Uri.EscapeDataString(genre)}/tracks", cancellationToken);

    public Task<IReadOnlyList<Track>> GetTracksByMoodAsync(
        string mood,
        CancellationToken cancellationToken = default)
        => GetTracksAsync($"/api/v1/library/moods/{Uri.EscapeDataString(mood)}/tracks", cancellationToken);

    /// <summary>
    /// The folder path travels as the folderKey query value rather than as a path segment, so the
    /// slashes it contains are escaped and never read as route separators.
    /// </summary>
    public Task<IReadOnlyList<Track>> GetTracksByFolderAsync(
        string folderPath,
        CancellationToken cancellationToken = default)
        => GetTracksAsync($"/api/v1/library/folders/tracks?folderKey={Uri.EscapeDataString(folderPath)}", cancellationToken);

    /// <summary>
    /// Genre and mood facets send only the optional q parameter; a null or blank query produces a
    /// bare path.
    /// </summary>
    public async Task<IReadOnlyList<FacetBrowseResult>> GetGenreFacetsAsync(
        string? query = null,
        CancellationToken cancellationToken = default)
    {
        var dtos = await _client.GetJsonAsync<IReadOnlyList<FacetBrowseResultDto>>(
            WithQuery("/api/v1/library/facets/genres", TextQuery(query)), cancellationToken).ConfigureAwait(false);
        return dtos?.Select(RemoteLibraryBrowseMapper.ToDomain).ToList() ?? new List<FacetBrowseResult>();
    }

    public async Task<IReadOnlyList<FacetBrowseResult>> GetMoodFacetsAsync(
        string? query = null,
        CancellationToken cancellationToken = default)
    {
        var dtos = await _client.GetJsonAsync<IReadOnlyList<FacetBrowseResultDto>>(
            WithQuery("/api/v1/library/facets/moods", TextQuery(query)), cancellationToken).ConfigureAwait(false);
        return dtos?.Select(RemoteLibraryBrowseMapper.ToDomain).ToList() ?? new List<FacetBrowseResult>();
    }

    /// <summary>
    /// The folder tree has no parameters, so the path is passed directly without WithQuery.
    /// </summary>
    public async Task<IReadOnlyList<FolderNode>> GetFolderTreeAsync(
        CancellationToken cancellationToken = default)
    {
        var dtos = await _client.GetJsonAsync<IReadOnlyList<FolderNodeDto>>(
            "/api/v1/library/folders", cancellationToken).ConfigureAwait(false);
        return dtos?.Select(RemoteLibraryBrowseMapper.ToDomain).ToList() ?? new List<FolderNode>();
    }

    /// <summary>
    /// Exclusion and inclusion share one path and body shape and differ only in verb: POST adds an
    /// exclusion for the subfolder and DELETE removes it.
    /// </summary>
    public Task ExcludeFolderAsync(int libraryFolderId, string subFolderPath, CancellationToken cancellationToken = default)
        => _client.SendJsonAsync(HttpMethod.Post,
            $"/api/v1/library/folders/{libraryFolderId}/exclusions",
            new FolderExclusionDto(subFolderPath), cancellationToken);

    public Task IncludeFolderAsync(int libraryFolderId, string subFolderPath, CancellationToken cancellationToken = default)
        => _client.SendJsonAsync(HttpMethod.Delete,
            $"/api/v1/library/folders/{libraryFolderId}/exclusions",
            new FolderExclusionDto(subFolderPath), cancellationToken);

    /// <summary>
    /// Facet counts use the same parameters as a filtered search minus sort, so facets reflect the
    /// filter currently applied.
    /// </summary>
    public async Task<IReadOnlyList<FacetGroup>> GetTrackFacetsAsync(
        LibraryFilter? currentFilter = null,
        string? query = null,
        CancellationToken cancellationToken = default)
    {
        var dtos = await _client.GetJsonAsync<IReadOnlyList<FacetGroupDto>>(
            WithQuery("/api/v1/library/facets/tracks", BuildQuery(query, currentFilter)), cancellationToken).ConfigureAwait(false);
        return dtos?.Select(RemoteLibraryBrowseMapper.ToDomain).ToList() ?? new List<FacetGroup>();
    }

    public async Task<IReadOnlyList<string>> GetAvailableValuesAsync(
        string dimension,
        CancellationToken cancellationToken = default)
    {
        // A missing body yields a shared empty array, not a new list.
        return await _client.GetJsonAsync<IReadOnlyList<string>>(
            $"/api/v1/library/values/{Uri.EscapeDataString(dimension)}", cancellationToken).ConfigureAwait(false)
            ?? Array.Empty<string>();
    }

    public async Task<Track?> GetTrackWithFullDetailsAsync(
        int trackId,
        CancellationToken cancellationToken = default)
    {
        var dto = await _client.GetJsonAsync<BrowseTrackDto>(
            $"/api/v1/tracks/{trackId}/details", cancellationToken).ConfigureAwait(false);
        // Returns null when the server sends no body, letting callers treat it as a track that was
        // not found.
        return dto is null ? null : RemoteLibraryBrowseMapper.ToDomain(dto, _streamUriBuilder, _artworkUriBuilder);
    }

    public async Task<ArtistDetailsDto?> GetArtistDetailsAsync(
        string artistName,
        CancellationToken cancellationToken = default)
    {
        var dto = await _client.GetJsonAsync<ArtistDetailsResponseDto>(
            $"/api/v1/artists/{Uri.EscapeDataString(artistName)}", cancellationToken).ConfigureAwait(false);
        // Unlike the track lookup, an empty response here is raised as InvalidOperationException
        // instead of being returned as null.
        return dto is null
            ? throw new InvalidOperationException("The server returned no artist details.")
            : RemoteLibraryBrowseMapper.ToDomain(dto, _streamUriBuilder, _artworkUriBuilder);
    }

    public async Task<int> GetTotalTrackCountAsync(CancellationToken cancellationToken = default)
    {
        // Page-one's total is the library's total count; fetch a single track to obtain it.
        var page = await _client.GetTracksAsync(1, 1, cancellationToken).ConfigureAwait(false);
        // With no page returned, the count falls back to 0.
        return page?.TotalCount ?? 0;
    }

    public async Task<AlbumDetailsDto?> GetAlbumDetailsAsync(
        string albumTitle,
        string artistName,
        CancellationToken cancellationToken = default)
    {
        var id = RemoteAlbumId.Encode(albumTitle, artistName);
        var dto = await _client.GetJsonAsync<AlbumDetailsResponseDto>(
            $"/api/v1/albums/{id}", cancellationToken).ConfigureAwait(false);
        return dto is null
            ? throw new InvalidOperationException("The server returned no album details.")
            : RemoteLibraryBrowseMapper.ToDomain(dto, _streamUriBuilder, _artworkUriBuilder);
    }

    public async Task<IReadOnlyList<SimilarTrackRecommendation>> GetSimilarTracksAsync(
        int trackId,
        CancellationToken cancellationToken = default)
    {
        var dtos = await _client.GetJsonAsync<IReadOnlyList<SimilarTrackDto>>(
            $"/api/v1/tracks/{trackId}/similar", cancellationToken).ConfigureAwait(false);
        return dtos?.Select(RemoteLibraryBrowseMapper.ToDomain).ToList() ?? new List<SimilarTrackRecommendation>();
    }

    /// <summary>
    /// Shared by every GetTracksBy method: it fetches a track DTO list from a finished path and
    /// maps each entry with both URI builders.
    /// </summary>
    private async Task<IReadOnlyList<Track>> GetTracksAsync(string path, CancellationToken cancellationToken)
    {
        var dtos = await _client.GetJsonAsync<IReadOnlyList<BrowseTrackDto>>(path, cancellationToken).ConfigureAwait(false);
        return dtos?.Select(dto => RemoteLibraryBrowseMapper.ToDomain(dto, _streamUriBuilder, _artworkUriBuilder)).ToList() ?? new List<Track>();
    }

    /// <summary>
    /// Returns a fresh mutable list so callers such as BuildQuery can keep appending to it.
    /// </summary>
    private static List<KeyValuePair<string, string>> TextQuery(string? query)
    {
        var parameters = new List<KeyValuePair<string, string>>();
        Add(parameters, "q", query);
        return parameters;
    }

    /// <summary>
    /// A null sort omits both sort keys, and a null filter stops after the text and sort keys.
    /// </summary>
    private static List<KeyValuePair<string, string>> BuildQuery(
        string? query,
        LibraryFilter? filter,
        SortOption? sort = null,
        bool sortDescending = false)
    {
        var parameters = TextQuery(query);
        if (sort.HasValue)
        {
            // The enum name is sent as is; for example, SortOption.Title becomes "sort=Title".
            Add(parameters, "sort", sort.Value.ToString());
            // Written as literal lowercase text rather than bool.ToString, which would give "True"
            // or "False".
            Add(parameters, "sortDescending", sortDescending ? "true" : "false");
        }
        if (filter is null)
        {
            return parameters;
        }

        // Each list entry becomes its own repeated key. For example, required genres Rock and Jazz
        // give requiredGenre=Rock&requiredGenre=Jazz, and blank entries are skipped by Add.
        AddAll(parameters, "requiredGenre", filter.RequiredGenres);
        AddAll(parameters, "excludedGenre", filter.ExcludedGenres);
        AddAll(parameters, "requiredSubgenre", filter.RequiredSubgenres);
        AddAll(parameters, "excludedSubgenre", filter.ExcludedSubgenres);
        AddAll(parameters, "requiredMood", filter.RequiredMoods);
        AddAll(parameters, "excludedMood", filter.ExcludedMoods);
        AddAll(parameters, "requiredTheme", filter.RequiredThemes);
        AddAll(parameters, "excludedTheme", filter.ExcludedThemes);
        AddAll(parameters, "requiredTag", filter.RequiredTags);
        AddAll(parameters, "excludedTag", filter.ExcludedTags);
        AddAll(parameters, "requiredInstrument", filter.RequiredInstruments);
        AddAll(parameters, "excludedInstrument", filter.ExcludedInstruments);
        AddAll(parameters, "requiredVocalType", filter.RequiredVocalTypes);
        AddAll(parameters, "requiredProductionStyle", filter.RequiredProductionStyles);
        // Both range bounds are sent together, and invariant culture keeps the number format
        // independent of the client's locale settings.
        if (filter.EraRange is not null)
        {
            Add(parameters, "eraMin", filter.EraRange.Min.ToString(CultureInfo.InvariantCulture));
            Add(parameters, "eraMax", filter.EraRange.Max.ToString(CultureInfo.InvariantCulture));
        }
        if (filter.MinRating.HasValue)
        {
            Add(parameters, "minRating", filter.MinRating.Value.ToString(CultureInfo.InvariantCulture));
        }
        if (filter.PlayCountRange is not null)
        {
            Add(parameters, "playCountMin", filter.PlayCountRange.Min.ToString(CultureInfo.InvariantCulture));
            Add(parameters, "playCountMax", filter.PlayCountRange.Max.ToString(CultureInfo.InvariantCulture));
        }
        // Only a true flag is sent; false is expressed by leaving the key out.
        if (filter.UnplayedOnly)
        {
            Add(parameters, "unplayedOnly", "true");
        }

        return parameters;
    }

    /// <summary>
    /// Keys and values are both escaped, so a value cannot inject extra parameters. For example, q
    /// "rock &amp; roll" on "/api/v1/library/artists" becomes
    /// "/api/v1/library/artists?q=rock%20%26%20roll".
    /// </summary>
    private static string WithQuery(string path, IReadOnlyList<KeyValuePair<string, string>> parameters)
        => parameters.Count == 0
            ? path
            : path + "?" + string.Join("&", parameters.Select(item =>
                Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value)));

    /// <summary>
    /// Null, empty and whitespace-only values are dropped, so optional arguments can be passed
    /// without checks at the call sites.
    /// </summary>
    private static void Add(List<KeyValuePair<string, string>> parameters, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parameters.Add(new KeyValuePair<string, string>(key, value));
        }
    }

    /// <summary>
    /// Enumerates the sequence as given, so a null collection on the filter would throw here.
    /// </summary>
    private static void AddAll(List<KeyValuePair<string, string>> parameters, string key, IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            Add(parameters, key, value);
        }
    }
}
