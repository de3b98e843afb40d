namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Background service that monitors the session seed table and computes
/// pairwise AI similarity for uncached pairs within N hours.
///
/// Follows the same pattern as IRagWarmupService and IAiBackendWarmupService:
/// start at process launch, run while the user is idle, compute forward
/// over all seed pairs, stop when nothing is uncached.
/// </summary>
public interface ISimilarityWarmupService
{
    /// <summary>
    /// Progress and state for the UI; the counters refer to the current run only.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Starts the background similarity warm-up.
    ///
    /// <paramref name="cancellationToken"/> wraps the long-lived session, but does not cancel
    /// model work directly: cancelling it marks the run stale
    /// (<see cref="RunStaleException"/>) that
    /// <see cref="PelvaZo.Infrastructure.Services.SimilarityWarmupService"/> surfaces instead
    /// of treating the end of the run as a natural completion. <see cref="StopAsync"/> stops a run
    /// gracefully, letting the current pair or track finish and discarding transactionally
    /// produced results that no longer belong to the current identity.
    ///
    /// In the scheduled flow this is driven by
    /// <see cref="ISchedulerCoordinator.StartAsync"/>; call this directly only for manual
    /// triggers such as a playlist-modal open or "Run Warmup Now".
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs one scheduled pass over every track, invoked by the
    /// scheduler between pauses, and reports whether that pass finished all
    /// eligible work.
    /// </summary>
    Task<bool> RunScheduledAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops gracefully: the pair being processed finishes and results that no longer belong to the
    /// current identity are discarded.
    /// </summary>
    Task StopAsync();
    /// <summary>
    /// Pause and Resume hold and continue the run without ending it, so IsRunning stays true while
    /// paused.
    /// </summary>
    void Pause();
    void Resume();

    /// <summary>
    /// Cancels the idle-delay and runs a pass immediately.
    /// Intended for user-triggered "Run Warmup Now".
    /// </summary>
    void TriggerNow();

    /// <summary>
    /// Per-track entry point. Computes (or verifies) the pair scores
    /// between <paramref name="trackId"/> and every other track in the library.
    /// Idempotent — already-cached, recomputable-current pairs are skipped.
    /// Safe to call while the whole-library warm-up is also running.
    /// </summary>
    Task ComputeSimilarityForTrackAsync(
        int trackId,
        CancellationToken cancellationToken = default);

    /// <summary>Progress fields for UI display. Safe to read on the UI thread.</summary>
    int SeedsTotal { get; }
    /// <summary>
    /// Only seed progress is counted here; PairsCompleted counts every stored pair, so the two can
    /// differ widely.
    /// </summary>
    int SeedsProcessed { get; }

    /// <summary>
    /// Total number of pair computations completed in the current run.
    /// Counts every track pair stored (not just seed pairs).
    /// </summary>
    int PairsCompleted { get; }

    /// <summary>
    /// True between Pause and Resume; WarmupCompleted does not fire while a run is only paused.
    /// </summary>
    bool IsPaused { get; }

    /// <summary>
    /// Fires at most once per committed prepared pair. The event argument is
    /// <see cref="PairsCompleted"/> after that commit. Event-name preserved for callers.
    /// </summary>
    event Action<int>? PairCompleted;

    /// <summary>
    /// Fires exactly once per run, after the final <see cref="IsRunning"/> =
    /// false state is applied in the finally block.
    /// </summary>
    event Action? WarmupCompleted;
}
