/*
 * Holds a per-artist summary with album and track counts and a sample file, plus a mutable cache
 * row for generated summary text with provider, input hash and timestamps.
 */
using System;

namespace PelvaZo.Domain.Models;

/// <summary>
/// The semantic-match fields default to false or null, so callers can build it from the first four
/// values alone.
/// </summary>
public record ArtistSummary(
        string Name,
        int AlbumCount,
        int TrackCount,
        string SampleFilePath,
        string? SampleArtworkUrl = null,
        bool IsSemanticMatch = false,
        string? SemanticMatchLabel = null,
        string? SemanticMatchReason = null,
        double? SemanticScore = null
    );

public class ArtistSummaryCacheEntry : IAiCachedOutputEntry
{
    public int Id { get; set; }
    public string ArtistName { get; set; } = string.Empty;
    public string ArtistNameNormalized { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; }
    public string ProviderName { get; set; } = string.Empty;
    public string SummaryText { get; set; } = string.Empty;
    public string InputSnapshotHash { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
