namespace PelvaZo.Domain.Models;

/// <summary>
/// A genre assigned to a track by the enrichment service.
/// </summary>
/// <param name="Genre">Genre identifier (e.g., "house", "techno", "deep-house")</param>
/// <param name="IsPrimary">Whether this is the primary genre classification for the track</param>
/// <param name="Confidence">Confidence score from 1-100 representing classification certainty</param>
public record EnrichedGenre(
    string Genre,
    bool IsPrimary,
    int Confidence);
