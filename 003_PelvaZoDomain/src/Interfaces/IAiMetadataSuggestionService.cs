/*
 * Contract for producing AI metadata suggestions for one track by id, with optional text progress.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IAiMetadataSuggestionService
{
    Task<AiSuggestionResult> GenerateSuggestionsAsync(int trackId, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
}
