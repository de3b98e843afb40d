/*
 * Contract for normalising artist names: it gives suggestions and candidate lookups, turns chosen
 * variants into a preview that is applied by Guid token, keeps a session history that can be
 * undone or retried, and manages saved raw-to-canonical mappings.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IArtistCorrectionService
{
    event EventHandler Changed;
    Task<IReadOnlyList<ArtistNameSuggestion>> GetSuggestionsAsync(CancellationToken ct = default, string? focusArtist = null);
    Task<IReadOnlyList<ArtistNameCandidate>> LookupCandidatesAsync(string name, CancellationToken ct = default);
    /// <summary>
    /// Variants are the raw artist names to merge into canonicalName; applying is a separate call
    /// that takes a Guid token, with writeToFiles false by default.
    /// </summary>
    Task<ArtistCorrectionPreview> CreatePreviewAsync(IReadOnlyCollection<string> variants, string canonicalName, CancellationToken ct = default);
    Task<ArtistCorrectionResult> ApplyPreviewAsync(Guid token, bool writeToFiles = false, CancellationToken ct = default);
    Task<IReadOnlyList<ArtistCorrectionSession>> GetHistoryAsync(CancellationToken ct = default);
    /// <summary>
    /// Undo and retries address a whole session by id, except RetryFileWriteAsync, which takes a
    /// single change id; restoreFileTags defaults to false.
    /// </summary>
    Task<ArtistCorrectionResult> UndoAsync(int sessionId, bool restoreFileTags = false, CancellationToken ct = default);
    Task<ArtistCorrectionResult> RetryFileWritesAsync(int sessionId, CancellationToken ct = default);
    Task<ArtistCorrectionResult> RetryFileWriteAsync(int changeId, CancellationToken ct = default);
    Task<IReadOnlyList<ArtistCorrectionMapping>> GetMappingsAsync(CancellationToken ct = default);
    /// <summary>
    /// A mapping pairs one raw name with a canonical name; ApplyCorrectionsAsync returns an int and
    /// leaves file writing off by default.
    /// </summary>
    Task<ArtistCorrectionMapping> SaveMappingAsync(string rawName, string canonicalName, CancellationToken ct = default);
    Task DeleteMappingAsync(int mappingId, CancellationToken ct = default);
    Task<int> ApplyCorrectionsAsync(bool writeToFile = false, CancellationToken ct = default);
}
