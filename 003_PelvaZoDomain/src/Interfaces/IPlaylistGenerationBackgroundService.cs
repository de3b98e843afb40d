/*
 * Starts generation for a playlist id. The active playlist, progress object and progress message
 * are exposed as properties and events, and topUp is passed on start.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IPlaylistGenerationBackgroundService
{
    bool IsRunning { get; }
    int? ActivePlaylistId { get; }
    PlaylistGenerationProgress? CurrentProgress { get; }
    string? CurrentProgressMessage { get; }

    event Action<int, string>? Started;
    event Action<int, PlaylistGenerationProgress>? ProgressChanged;
    event Action<PlaylistGenerationCompleted>? Completed;

    Task<PlaylistGenerationStartResult> StartGenerationAsync(
        int playlistId,
        CancellationToken cancellationToken = default,
        bool topUp = false);
}
