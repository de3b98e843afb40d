/*
 * Contract for generating an AI summary of an artist or album from its details, with an option to
 * force regeneration, plus a status enum of four outcomes.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IAiLibrarySummaryService
{
    Task<AiLibrarySummaryResult> GenerateArtistSummaryAsync(ArtistDetailsDto artistDetails, bool forceRegenerate = false, CancellationToken cancellationToken = default);
    Task<AiLibrarySummaryResult> GenerateAlbumSummaryAsync(AlbumDetailsDto albumDetails, bool forceRegenerate = false, CancellationToken cancellationToken = default);
}

public enum AiLibrarySummaryStatus
{
    Generated,
    Unavailable,
    Failed,
    NoSummary
}
