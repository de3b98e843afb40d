using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists;

/// <summary>
/// Runs one playlist's library expansion at a time and raises Started, ProgressChanged and
/// Completed around it (on the run's thread, progress before completion); state is cleared when
/// the run ends.
/// </summary>
public sealed class LibraryExpansionRecommendationBackgroundService : ILibraryExpansionRecommendationBackgroundService
{
    private readonly ILibraryExpansionRecommendationService _recommendations;
    private readonly ILogger<LibraryExpansionRecommendationBackgroundService>? _logger;
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private volatile bool _isRunning;

    public LibraryExpansionRecommendationBackgroundService(
        ILibraryExpansionRecommendationService recommendations,
        ILogger<LibraryExpansionRecommendationBackgroundService>? logger = null)
    {
        _recommendations = recommendations;
        _logger = logger;
    }

    public bool IsRunning => _isRunning;
    public int? ActivePlaylistId { get; private set; }
    public AiBackgroundTaskProgress? CurrentProgress { get; private set; }

    public event Action<int>? Started;
    public event Action<int, AiBackgroundTaskProgress>? ProgressChanged;
    public event Action<LibraryExpansionRecommendationGenerationCompleted>? Completed;

    public async Task<LibraryExpansionRecommendationGenerationStartResult> StartGenerationAsync(
        int playlistId,
        CancellationToken cancellationToken = default)
    {
        // The check and the claim are one step under the lock, so two callers cannot both start.
        await _startLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_isRunning)
                return new(LibraryExpansionRecommendationGenerationStartStatus.AlreadyRunning, ActivePlaylistId);
            _isRunning = true;
            ActivePlaylistId = playlistId;
            CurrentProgress = new AiBackgroundTaskProgress("starting", 0, 0, "Starting library expansion...");
            Started?.Invoke(playlistId);
            // The caller's token covers only the start; failures reach subscribers through Completed.
            _ = Task.Run(() => RunAsync(playlistId), CancellationToken.None);
            return new(LibraryExpansionRecommendationGenerationStartStatus.Started, playlistId);
        }
        finally
        {
            _startLock.Release();
        }
    }

    private async Task RunAsync(int playlistId)
    {
        LibraryExpansionRecommendationGenerationCompleted completed;
        try
        {
            var progress = new InlineProgress(value =>
            {
                CurrentProgress = value;
                ProgressChanged?.Invoke(playlistId, value);
            });
            var recommendations = await _recommendations.GenerateRecommendationsAsync(playlistId, progress, CancellationToken.None).ConfigureAwait(false);
            completed = new(playlistId, recommendations.Count, true);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Library expansion failed for playlist {Id}", playlistId);
            completed = new(playlistId, 0, false, ex.Message);
        }
        CurrentProgress = null;
        ActivePlaylistId = null;
        _isRunning = false;
        Completed?.Invoke(completed);
    }

    /// <summary>Reports on the caller's thread at once, so no report arrives after Completed.</summary>
    private sealed class InlineProgress(Action<AiBackgroundTaskProgress> report) : IProgress<AiBackgroundTaskProgress>
    {
        public void Report(AiBackgroundTaskProgress value) => report(value);
    }
}
