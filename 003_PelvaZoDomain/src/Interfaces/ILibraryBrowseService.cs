using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Interface for library browsing and search operations.
/// Follows the Interface Segregation Principle (ISP) by exposing only library read operations.
/// </summary>
public interface ILibraryBrowseService
{
    /// <summary>
    /// Searches tracks using a search query.
    /// </summary>
    /// <param name="query">The search query to match against track metadata.</param>
    /// <param name="filter">Optional filter for advanced filtering.</param>
    Task<IReadOnlyList<TrackSearchResult>> SearchTracksAsync(
        string? query,
        LibraryFilter? filter = null,
        SortOption sort = SortOption.Artist,
        bool sortDescending = false,
        int? maxResults = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all distinct artists.
    /// </summary>
    Task<IReadOnlyList<ArtistSummary>> GetArtistsAsync(
        string? query = null,
        LibraryFilter? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all distinct albums, optionally filtered by artist.
    /// </summary>
    Task<IReadOnlyList<AlbumSummary>> GetAlbumsAsync(
        string? query = null,
        string? artistName = null,
        LibraryFilter? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets tracks in an album.
    /// </summary>
    Task<IReadOnlyList<Track>> GetTracksByAlbumAsync(
        string albumTitle,
        string artistName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all tracks by an artist.
    /// </summary>
    Task<IReadOnlyList<Track>> GetTracksByArtistAsync(
        string artistName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all tracks by genre.
    /// </summary>
    Task<IReadOnlyList<Track>> GetTracksByGenreAsync(
        string genre,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all tracks by mood.
    /// </summary>
    Task<IReadOnlyList<Track>> GetTracksByMoodAsync(
        string mood,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all tracks in a folder.
    /// </summary>
    Task<IReadOnlyList<Track>> GetTracksByFolderAsync(
        string folderPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all distinct genres with track counts for the Browse panel.
    /// </summary>
    Task<IReadOnlyList<FacetBrowseResult>> GetGenreFacetsAsync(
        string? query = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all distinct moods with track counts for the Browse panel.
    /// </summary>
    Task<IReadOnlyList<FacetBrowseResult>> GetMoodFacetsAsync(
        string? query = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the full folder tree across all library folders.
    /// </summary>
    Task<IReadOnlyList<FolderNode>> GetFolderTreeAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Excludes a sub-folder from the library view (does NOT touch the physical files).
    /// </summary>
    Task ExcludeFolderAsync(
        int libraryFolderId,
        string subFolderPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reinstates a previously excluded sub-folder into the library view.
    /// </summary>
    Task IncludeFolderAsync(
        int libraryFolderId,
        string subFolderPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all facet groups for the active track filter, including loaded options and unavailable current selections.
    /// </summary>
    Task<IReadOnlyList<FacetGroup>> GetTrackFacetsAsync(
        LibraryFilter? currentFilter = null,
        string? query = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets distinct values for the specified dimension used in facets.
    /// Valid dimensions: Year, Genre, Subgenre, ArtistTitle, Mood, File format, Album, OriginalYear
    /// </summary>
    Task<IReadOnlyList<string>> GetAvailableValuesAsync(
        string dimension,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets full detailed metadata for a track including embedded artwork.
    /// </summary>
    Task<Track?> GetTrackWithFullDetailsAsync(
        int trackId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets detailed metadata for an artist including their most recent albums and top tracks.
    /// </summary>
    Task<ArtistDetailsDto?> GetArtistDetailsAsync(
        string artistName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the total number of tracks in the library.
    /// </summary>
    Task<int> GetTotalTrackCountAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets detailed metadata for an album including embedded artwork.
    /// </summary>
    Task<AlbumDetailsDto?> GetAlbumDetailsAsync(
        string albumTitle,
        string artistName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns recommendations of tracks similar to the given track.
    /// </summary>
    Task<IReadOnlyList<SimilarTrackRecommendation>> GetSimilarTracksAsync(
        int trackId,
        CancellationToken cancellationToken = default);
}
