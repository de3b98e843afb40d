/*
 * Accepts all pending enrichments in one run. TotalCount, ProcessedCount and RemainingCount expose
 * progress, and the Started, ProgressChanged and Completed events report it.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IPendingEnrichmentBulkAcceptanceService
{
    bool IsRunning { get; }
    int TotalCount { get; }
    int ProcessedCount { get; }
    int RemainingCount { get; }

    event Action<int>? Started;
    event Action<int, int>? ProgressChanged;
    event Action<PendingEnrichmentAutoAcceptCompleted>? Completed;

    Task<int> GetPendingItemCountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The writeToFile flag is passed with the start request, and the start result tells the caller
    /// how the request was handled.
    /// </summary>
    Task<PendingEnrichmentAutoAcceptStartResult> StartAutoAcceptAllPendingAsync(
        bool writeToFile,
        CancellationToken cancellationToken = default);
}
