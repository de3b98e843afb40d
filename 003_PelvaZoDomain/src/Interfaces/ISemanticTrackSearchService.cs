using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Semantic track search. Composes the request embedding and the tag-similarity
/// cache; performs no similarity I/O.
/// </summary>
public interface ISemanticTrackSearchService
{
    /// <summary>
    /// Returns top tracks whose composed feature vector is most similar to
    /// <paramref name="query"/>. Empty result when no usable similarity data
    /// or AI models are available.
    /// </summary>
    Task<IReadOnlyList<SemanticTrackMatch>> FindMatchesAsync(
        string query,
        int maxResults = 20,
        CancellationToken cancellationToken = default);
}
