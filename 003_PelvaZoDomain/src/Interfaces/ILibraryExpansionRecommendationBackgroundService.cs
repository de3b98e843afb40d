/*
 * Starts recommendation generation for a playlist id. IsRunning, ActivePlaylistId and
 * CurrentProgress expose the live state, while the Started, ProgressChanged and Completed events
 * report it.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface ILibraryExpansionRecommendationBackgroundService
{
    bool IsRunning { get; }
    int? ActivePlaylistId { get; }
    AiBackgroundTaskProgress? CurrentProgress { get; }

    event Action<int>? Started;
    event Action<int, AiBackgroundTaskProgress>? ProgressChanged;
    event Action<LibraryExpansionRecommendationGenerationCompleted>? Completed;

    Task<LibraryExpansionRecommendationGenerationStartResult> StartGenerationAsync(
        int playlistId,
        CancellationToken cancellationToken = default);
}
