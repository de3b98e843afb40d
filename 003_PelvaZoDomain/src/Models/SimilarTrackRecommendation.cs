namespace PelvaZo.Domain.Models;

/// <summary>
/// Result of a vector-similarity "find similar tracks" query (see
/// <c>ISimilarityService.GetSimilarTracksAsync</c>). Carries just enough to display a card —
/// callers resolve full <see cref="Track"/> entities (path, repository, etc.) separately via
/// <c>TrackId</c> so this stays a pure domain concept with no UI dependency.
/// </summary>
/// <param name="TrackTitle">The similar track's title.</param>
/// <param name="ArtistName">The similar track's artist, or an empty string when unknown.</param>
/// <param name="TrackId">Database id of the similar track, for resolving the full <see cref="Track"/> entity.</param>
/// <param name="Similarity">Cosine similarity to the input track, in <c>[-1, 1]</c> (higher = more similar).</param>
public record SimilarTrackRecommendation(string TrackTitle, string ArtistName, int TrackId, double Similarity);
