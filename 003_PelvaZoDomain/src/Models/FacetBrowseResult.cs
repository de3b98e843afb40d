namespace PelvaZo.Domain.Models;

/// <summary>
/// One genre or mood value with its track count for the Browse panel; the match fields default to
/// false or null when the value was not found semantically.
/// </summary>
public record FacetBrowseResult(
    string Value,
    int Count,
    bool IsSemanticMatch = false,
    string? SemanticMatchLabel = null,
    string? SemanticMatchReason = null,
    double? SemanticScore = null);
