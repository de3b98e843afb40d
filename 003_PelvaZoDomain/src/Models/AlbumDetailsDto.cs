/*
 * Immutable record bundling one album's tracks, genre and mood tag counts, nullable audio averages
 * and similar-artist suggestions.
 */
namespace PelvaZo.Domain.Models;

public record AlbumDetailsDto(
    string Title,
    string Artist,
    int? Year,
    string? ArtworkUrl,
    IReadOnlyList<Track> Tracks,
    IReadOnlyList<TagCount> TopGenres,
    IReadOnlyList<TagCount> TopMoods,
    double? AverageBpm,
    double? AverageEnergy,
    double? AverageBrightness,
    double? AverageWarmth,
    IReadOnlyList<SimilarArtistRecommendation> SimilarArtists
);
