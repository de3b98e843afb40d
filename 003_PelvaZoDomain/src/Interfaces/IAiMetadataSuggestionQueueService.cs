namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Result of checking whether an AI API call is permitted under the configured caps.
/// </summary>
public enum CapCheckResult
{
    Allowed,
    PeriodCapExhausted,  // daily window is full
    RpmCapExhausted,     // requests-per-minute sliding window is full
    TpdCapExhausted      // tokens-per-day ceiling is full
}

/// <summary>
/// Background queue of tracks awaiting AI metadata suggestions. User pause, schedule pause and cap
/// exhaustion are each tracked separately.
/// </summary>
public interface IAiMetadataSuggestionQueueService : IBackgroundWorker
{
    int RemainingCount { get; }
    bool IsProcessing { get; }
    string? CurrentTrackTitle { get; }
    bool IsPaused { get; }
    bool IsSchedulePaused { get; }
    /// <summary>
    /// CapExhaustedReason and CapResumeAt describe the current cap stop.
    /// </summary>
    bool IsCapExhausted { get; }
    string? CapExhaustedReason { get; }
    DateTime? CapResumeAt { get; }

    event Action<int>? QueueDrained;

    Task StartAsync(CancellationToken cancellationToken = default);
    Task EnqueueRangeAsync(IReadOnlyList<int> trackIds);
    Task EnqueueAsync(int trackId);
    void Pause();
    void Resume();
    void PauseForSchedule();
    void ResumeForSchedule();
    void ForceResumeCap();
}
