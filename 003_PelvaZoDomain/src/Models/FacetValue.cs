namespace PelvaZo.Domain.Models;

/// <summary>
/// One value in a facet group with the number of tracks carrying it; the match fields default to
/// false or null when the value was not found semantically.
/// </summary>
public record FacetValue(
    string Label,
    int Count,
    bool IsSemanticMatch = false,
    string? SemanticMatchLabel = null,
    string? SemanticMatchReason = null,
    double? SemanticScore = null);
