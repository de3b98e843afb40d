namespace PelvaZo.Domain.Models;

/// <summary>
/// A mood assigned to a track by the enrichment service.
/// </summary>
/// <param name="Mood">Mood identifier</param>
/// <param name="Confidence">Confidence score from 1-100 representing classification certainty</param>
public record EnrichedMood(
    string Mood,
    int Confidence);
