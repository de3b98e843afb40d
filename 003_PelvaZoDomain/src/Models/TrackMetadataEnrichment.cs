/*
 * Holds one proposal for a track: ProposedData as a string, its source and provider, an optional
 * confidence and input hash, and its review trail. A new instance starts as pending, with
 * source_enrichment as its kind.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// Metadata proposed for a track by one source or feature, with its review status.
/// </summary>
public class TrackMetadataEnrichment
{
    public int Id { get; set; }
    public string EnrichmentStatus { get; set; } = "pending";
    public string? ExplanationText { get; set; }
    public string FeatureKind { get; set; } = "source_enrichment";
    public DateTime FetchedAt { get; set; }
    /// <summary>
    /// Nullable here, unlike in LibraryExpansionRecommendation, where it defaults to an empty
    /// string.
    /// </summary>
    public string? InputSnapshotHash { get; set; }
    public DateTime? LastCheckedAt { get; set; }
    public int? NormalizedConfidence { get; set; }
    public string? ProposedData { get; set; }
    public string? ProviderName { get; set; }
    public string? RejectionReason { get; set; }
    public string Source { get; set; } = string.Empty;
    public int TrackId { get; set; }
    public DateTime? UserApprovedAt { get; set; }
    public bool WasAutoAccepted { get; set; }

    public Track Track { get; set; } = null!;
}
