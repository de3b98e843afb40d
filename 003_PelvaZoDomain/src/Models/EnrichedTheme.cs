namespace PelvaZo.Domain.Models;

/// <summary>
/// A theme assigned to a track by the enrichment service.
/// </summary>
/// <param name="Theme">Theme identifier</param>
/// <param name="Confidence">Confidence score from 1-100 representing classification certainty</param>
public record EnrichedTheme(
    string Theme,
    int Confidence);
