namespace PelvaZo.Domain.Models;

/// <summary>Per-album row used by the artist details page.</summary>
public record AlbumSummaryWithPlays(
    string Title,
    int? Year,
    int TrackCount,
    int TotalPlays);

/// <summary>
/// Full payload backing the artist details page.
/// </summary>
public record ArtistDetailsDto(
    string Name,
    string? ArtworkUrl,
    int TotalTracks,
    int TotalAlbums,
    long TotalPlayDurationMs,
    int TotalPlayCount,
    IReadOnlyList<AlbumSummaryWithPlays> Albums,
    IReadOnlyList<TagCount> TopGenres,
    IReadOnlyList<TagCount> TopMoods,
    IReadOnlyList<Track> TopTracks,
    double? AverageBpm,
    double? AverageEnergy,
    IReadOnlyList<SimilarArtistRecommendation> SimilarArtists);
