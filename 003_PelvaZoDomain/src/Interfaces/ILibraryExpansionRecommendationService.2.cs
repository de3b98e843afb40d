using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Produces, lists and reviews suggestions for tracks to add to the library, per playlist.
/// </summary>
public interface ILibraryExpansionRecommendationService
{
    Task<IReadOnlyList<LibraryExpansionRecommendation>> GenerateRecommendationsAsync(
        int playlistId,
        IProgress<AiBackgroundTaskProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LibraryExpansionRecommendation>> GetPendingRecommendationsAsync(
        int playlistId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns at most limit recommendations, 12 by default.
    /// </summary>
    Task<IReadOnlyList<LibraryExpansionRecommendation>> GetRecentRecommendationsAsync(
        int playlistId,
        int limit = 12,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// When save is false the recommendation is dismissed. Returns false when nothing was reviewed.
    /// </summary>
    Task<bool> ReviewRecommendationAsync(
        int recommendationId,
        bool save,
        CancellationToken cancellationToken = default);
}
