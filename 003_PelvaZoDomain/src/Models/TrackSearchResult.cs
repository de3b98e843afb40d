namespace PelvaZo.Domain.Models;

/// <summary>
/// A track found by search; the match fields default to false or null for a plain text match.
/// </summary>
public record TrackSearchResult(
    Track Track,
    bool IsSemanticMatch = false,
    string? SemanticMatchLabel = null,
    string? SemanticMatchReason = null,
    double? SemanticScore = null);
