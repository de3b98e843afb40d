/*
 * Contract for tag similarity by tag type: lookup of a nullable pairwise score, batch computation
 * over tags, and initialisation.
 */
namespace PelvaZo.Domain.Interfaces;

public interface ISemanticTagService
{
    double? LookupSimilarity(string tag1, string tag2, string tagType);

    Task ComputeTagSimilaritiesAsync(
        string tagType,
        IEnumerable<string> tags,
        CancellationToken ct = default);

    Task InitialiseAsync(CancellationToken ct = default);
}
