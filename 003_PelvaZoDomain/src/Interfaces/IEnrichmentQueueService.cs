/*
 * Contract for a pausable background worker that queues track ids for enrichment and reports
 * remaining and deferred counts, the current track title and change events.
 */
using System.Collections.Generic;

namespace PelvaZo.Domain.Interfaces;

public interface IEnrichmentQueueService : IBackgroundWorker
{
    int RemainingCount { get; }
    int DeferredRetryCount { get; }
    string? CurrentTrackTitle { get; }
    bool IsPaused { get; }

    event System.Action<int> TrackEnriched;
    event System.Action<int> QueueDrained;
    event System.Action<bool> PauseStateChanged;
    event System.Action StateChanged;

    System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken cancellationToken = default);
    System.Threading.Tasks.Task EnqueueRangeAsync(IReadOnlyList<int> trackIds);
    /// <summary>
    /// Takes track and source pairs rather than bare ids, and returns an int result.
    /// </summary>
    System.Threading.Tasks.Task<int> EnqueuePerSourceAsync(IReadOnlyList<(int TrackId, string Source)> items);
    void Pause();
    void Resume();
}
