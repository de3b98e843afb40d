namespace PelvaZo.Domain.Models;

/// <summary>
/// Production characteristics of a track by the enrichment service; each field is null when not
/// found.
/// </summary>
/// <param name="ProductionStyle">Production style identifier</param>
/// <param name="ProductionQuality">Production quality from 1-10</param>
public record EnrichedProductionStyle(
    string? ProductionStyle,
    int? ProductionQuality);
