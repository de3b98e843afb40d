/*
 * Contract for generating and storing an AI curation for a playlist by id, and an enum of six
 * curation statuses.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IAiPlaylistCurationService
{
    Task<AiPlaylistCurationGenerationResult> GenerateAndStoreAsync(int playlistId, CancellationToken cancellationToken = default);
}

public enum AiPlaylistCurationStatus
{
    Disabled,
    Unavailable,
    NoTracks,
    NoSuggestion,
    Generated,
    Failed
}
