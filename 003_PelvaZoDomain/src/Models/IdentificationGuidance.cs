// Defines review guidance records that describe differences between MusicBrainz and provider enrichment for a given grouping.
namespace PelvaZo.Domain.Models;

/// <summary>
/// Represents one field like UPC, media type, or ISRC plus the recommendation PelvaZo would take if MusicBrainz and provider have different values.
/// </summary>
public sealed record EnrichmentFieldAdvice(
    string FieldName,
    string RecommendationLabel,
    string RecommendationReason,
    bool RequiresCarefulReview = false,
    bool PreferOtherSource = false);

/// <summary>
/// Represents a plain-language review recommendation for enrichment fields and versions where MusicBrainz and provider disagree.
/// </summary>
public sealed record EnrichmentReviewAdvice(
    string ConflictSummary,
    string SuggestedAction,
    IReadOnlyList<EnrichmentFieldAdvice>? FieldAdvice = null);
