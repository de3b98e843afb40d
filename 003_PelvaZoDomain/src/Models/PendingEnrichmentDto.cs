namespace PelvaZo.Domain.Models;

/// <summary>
/// One enrichment that waits for review: what the source proposes, the track's metadata at the time,
/// and where the proposal came from.
/// </summary>
public sealed class PendingEnrichmentDto
{
    public int EnrichmentId { get; init; }
    public int TrackId { get; init; }
    public string TrackTitle { get; init; } = string.Empty;
    public string? TrackArtist { get; init; }
    public string? TrackAlbum { get; init; }
    public string TrackFilePath { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    /// <summary>
    /// Display name of the kind of proposal, e.g. "Enrichment" or "AI suggestion".
    /// </summary>
    public string KindLabel { get; init; } = string.Empty;
    public string? OriginDetail { get; init; }
    public string? ExplanationText { get; init; }
    public DateTime FetchedAt { get; init; }
    public required EnrichmentResult ProposedData { get; init; }
    public required TrackSnapshot CurrentSnapshot { get; init; }
}
