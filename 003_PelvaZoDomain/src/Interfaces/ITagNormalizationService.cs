/*
 * Contract for mapping raw tag values to canonical ones per tag type: synchronous normalise and
 * equivalence checks, plus stored mappings with provenance, suggestions, deletion, and a
 * library-wide apply that returns an integer.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface ITagNormalizationService
{
    IReadOnlyList<string> SupportedTagTypes { get; }

    /// <summary>
    /// Input and result are both nullable, so callers must handle a null normalised value.
    /// </summary>
    string? Normalize(string? tagValue, string tagType);
    bool AreEquivalent(string? left, string? right, string tagType);

    Task<IReadOnlyList<TagNormalizationMappingInfo>> GetMappingsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TagNormalizationSuggestionInfo>> GetSuggestedMappingsAsync(string tagType, CancellationToken cancellationToken = default);
    Task<TagNormalizationMappingInfo> SaveMappingAsync(
        string tagType,
        string rawValue,
        string canonicalValue,
        string provenance,
        CancellationToken cancellationToken = default);
    Task DeleteMappingAsync(int mappingId, CancellationToken cancellationToken = default);
    Task<int> ApplyMappingsToLibraryAsync(CancellationToken cancellationToken = default);
}
