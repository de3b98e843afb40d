namespace PelvaZo.Services.SimilarityEngine.Providers;

/// <summary>
/// Provider abstraction for semantic-tag similarity matrices.
/// </summary>
public interface ISemanticTagProvider
{
    /// <summary>
    /// Name identifying which provider produced the results.
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// Computes similarity results among the given tags of one tag type.
    /// </summary>
    Task<IReadOnlyList<TagSimilarityResult>> ComputeAsync(
        string tagType,
        IReadOnlyList<string> tags,
        CancellationToken ct = default);
}
