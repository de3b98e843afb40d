namespace PelvaZo.Domain.Models;

/// <summary>
/// One track found by semantic search: Score is its similarity to the query (higher is closer),
/// Source names what the match rests on.
/// </summary>
public sealed record SemanticTrackMatch(int TrackId, double Score, string Source);
