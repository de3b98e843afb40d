namespace PelvaZo.Domain.Models;

/// <summary>
/// A subgenre assigned to a track by the enrichment service.
/// </summary>
/// <param name="Subgenre">Subgenre identifier</param>
/// <param name="Confidence">Confidence score from 1-100 representing classification certainty</param>
public record EnrichedSubgenre(
    string Subgenre,
    int Confidence);
