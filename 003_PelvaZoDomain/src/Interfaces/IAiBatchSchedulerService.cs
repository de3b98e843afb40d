namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Tracks the AI batch processing window; IsInProcessingWindow gives its current state.
/// </summary>
public interface IAiBatchSchedulerService : IBackgroundWorker
{
    bool IsInProcessingWindow { get; }

    /// <summary>
    /// Fired when the processing window toggles: true = entered window, false = exited.
    /// </summary>
    event Action<bool>? WindowStateChanged;

    Task StartAsync(CancellationToken cancellationToken = default);
    Task RefreshAsync(CancellationToken cancellationToken = default);
}
