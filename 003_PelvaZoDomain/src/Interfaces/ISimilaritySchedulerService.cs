namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Long-running background service responsible for the "similarity" schedule type only.
///
/// Scope:
/// - Reads dbo.MaintenanceScheduler rows with ScheduleType = 'similarity'
/// - Triggers ComputeSimilarityForTrackAsync / ComputeSimilarityForAllTracksAsync
///   via ISimilarityWarmupService
/// - Respects EnableFlag and TimeRestrictionsJson
/// - Persists progress in dbo.MaintenanceRun
/// - Supports pause/resume/cancel (inherited from IBackgroundWorker via ISchedulerCoordinator)
///
/// Does NOT own other schedule types — FileScan, Enrichment, Backup remain on
/// MaintenanceSchedulerService. Those subsystems deliberately own their own
/// row sets and are not migrated in this revision.
///
/// WarmupWorker.ts (vestigial) is intentionally not migrated; this scheduler supersedes
/// its single-track trigger approach.
/// </summary>
public interface ISimilaritySchedulerService : IBackgroundWorker
{
    /// <summary>
    /// Starts the scheduler. Idempotent — calling on an already-running instance is a no-op.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);
}
