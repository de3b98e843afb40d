/*
 * Holds one suggestion's seven text fields and two integer scores as an immutable value.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// Being a positional record, two instances compare equal when all nine values match.
/// </summary>
public sealed record LibraryExpansionDiscoverySuggestion(
    string RecommendationType,
    string ArtistName,
    string AlbumTitle,
    int NormalizedConfidence,
    int SupportingSignalCount,
    string RecommendedTrackTitle,
    string DescriptorSummary,
    string SeedSummary,
    string Explanation);
