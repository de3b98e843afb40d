/*
 * Declares the async queries remote callers run against the library: counts paired with page
 * fetches, a filtered and sorted paged track query, single-track lookups, search, browse lists by
 * album, artist, genre, mood and folder, facet listings, a folder tree, and artist and album
 * detail views. Two members, ExcludeFolderAsync and IncludeFolderAsync, act on a folder and report
 * a bool. Every member takes a CancellationToken and returns a Task.
 */
using System.Collections.Generic;

namespace PelvaZo.Remote.Server.Abstractions;

using PelvaZo.Remote.Contracts;

/// <summary>
/// Read-only access to the active library, projected for remote clients.
/// Injected into the API and the session hub, so it must stay on the server
/// project's leading dependency boundary: no MVVM Toolkit base types and no
/// UI framework.
/// </summary>
public interface IRemoteLibraryQueryService
{
    Task<int> GetTrackCountAsync(CancellationToken ct);

    /// <summary>
    /// Takes page and pageSize as separate arguments; each count method pairs with the page method
    /// that follows it.
    /// </summary>
    Task<IReadOnlyList<TrackDto>> GetTracksPageAsync(int page, int pageSize, CancellationToken ct);

    /// <summary>
    /// Page, size, sort and filter all travel inside the TrackQueryDto, in the form
    /// TrackQueryParameters.TryBuild produces.
    /// </summary>
    Task<PagedResult<TrackDto>> QueryTracksAsync(TrackQueryDto query, CancellationToken ct);

    /// <summary>
    /// The nullable results leave room for an id with no matching track; the two calls return
    /// different projections of the same track.
    /// </summary>
    Task<TrackDto?> GetTrackAsync(int trackId, CancellationToken ct);

    Task<BrowseTrackDto?> GetTrackDetailsAsync(int trackId, CancellationToken ct);

    /// <summary>
    /// maxResults is optional and separate from the page and pageSize the TrackQueryDto already
    /// carries.
    /// </summary>
    Task<IReadOnlyList<TrackSearchResultDto>> SearchTracksAsync(TrackQueryDto query, int? maxResults, CancellationToken ct);

    Task<int> GetAlbumCountAsync(CancellationToken ct);

    Task<IReadOnlyList<AlbumDto>> GetAlbumsPageAsync(int page, int pageSize, CancellationToken ct);

    Task<int> GetArtistCountAsync(CancellationToken ct);

    Task<IReadOnlyList<ArtistDto>> GetArtistsPageAsync(int page, int pageSize, CancellationToken ct);

    /// <summary>
    /// Summaries take an optional free-text query and the same LibraryFilterDto shape used by track
    /// queries; album summaries can also be narrowed by artist name.
    /// </summary>
    Task<IReadOnlyList<ArtistSummaryDto>> GetArtistSummariesAsync(string? query, LibraryFilterDto filter, CancellationToken ct);

    Task<IReadOnlyList<AlbumSummaryDto>> GetAlbumSummariesAsync(string? query, string? artistName, LibraryFilterDto filter, CancellationToken ct);

    /// <summary>
    /// Albums are addressed by title plus optional artist rather than by an id, here and in
    /// GetAlbumDetailsAsync.
    /// </summary>
    Task<IReadOnlyList<BrowseTrackDto>> GetTracksByAlbumAsync(string title, string? artist, CancellationToken ct);

    Task<IReadOnlyList<BrowseTrackDto>> GetTracksByArtistAsync(string artist, CancellationToken ct);

    Task<IReadOnlyList<BrowseTrackDto>> GetTracksByGenreAsync(string genre, CancellationToken ct);

    Task<IReadOnlyList<BrowseTrackDto>> GetTracksByMoodAsync(string mood, CancellationToken ct);

    Task<IReadOnlyList<BrowseTrackDto>> GetTracksByFolderAsync(string folderKey, CancellationToken ct);

    Task<IReadOnlyList<FacetBrowseResultDto>> GetGenreFacetsAsync(string? query, CancellationToken ct);

    Task<IReadOnlyList<FacetBrowseResultDto>> GetMoodFacetsAsync(string? query, CancellationToken ct);

    Task<IReadOnlyList<FacetGroupDto>> GetTrackFacetsAsync(LibraryFilterDto filter, string? query, CancellationToken ct);

    Task<IReadOnlyList<string>> GetAvailableValuesAsync(string dimension, CancellationToken ct);

    Task<IReadOnlyList<FolderNodeDto>> GetFolderTreeAsync(CancellationToken ct);

    /// <summary>
    /// Both folder calls need the numeric library folder id together with the string folder key;
    /// the bool carries the outcome back to the caller.
    /// </summary>
    Task<bool> ExcludeFolderAsync(
        int libraryFolderId,
        string folderKey,
        CancellationToken ct);

    Task<bool> IncludeFolderAsync(
        int libraryFolderId,
        string folderKey,
        CancellationToken ct);

    Task<ArtistDetailsResponseDto> GetArtistDetailsAsync(string artist, CancellationToken ct);

    Task<AlbumDetailsResponseDto> GetAlbumDetailsAsync(string title, string? artist, CancellationToken ct);

    Task<IReadOnlyList<SimilarTrackDto>> GetSimilarTracksAsync(int trackId, CancellationToken ct);

    /// <summary>
    /// Yields a track id rather than image data, or null when no id is given for the artist.
    /// </summary>
    Task<int?> GetArtistThumbnailTrackIdAsync(string artist, CancellationToken ct);
}
