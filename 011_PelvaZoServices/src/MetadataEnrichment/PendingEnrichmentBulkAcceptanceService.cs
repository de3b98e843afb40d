/*
 * Counts the pending enrichments and accepts all of them in one background run.
 * StartAutoAcceptAllPendingAsync claims the running flag under a lock and takes a snapshot of the
 * pending ids. It then resets the counters, raises Started and hands the ids to RunAsync on the
 * thread pool, returning before any item is processed. RunAsync applies every field to each id in
 * turn and raises ProgressChanged after each one. In its finally block it clears the flag and
 * raises Completed. The flag and counters are the state shared between the caller's thread, the
 * run and the property readers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Accepts every enrichment waiting in the review queue, all of its fields, through the enrichment
/// service, one item after another on a background task; one run at a time.
/// </summary>
public sealed class PendingEnrichmentBulkAcceptanceService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IMetadataEnrichmentService enrichmentService,
    ILogger<PendingEnrichmentBulkAcceptanceService> logger) : IPendingEnrichmentBulkAcceptanceService
{
    /// <summary>
    /// Guards only the check-and-set of _isRunning, so two concurrent starts cannot both claim the
    /// run; the later clears write the volatile flag without it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Volatile so readers of IsRunning on other threads see the clear made by the background task.
    /// </summary>
    private volatile bool _isRunning;
    private int _totalCount;
    private int _processedCount;

    public bool IsRunning => _isRunning;
    public int TotalCount => _totalCount;
    public int ProcessedCount => _processedCount;
    /// <summary>
    /// With 10 ids and 4 processed this gives 6; before any run both counters are zero, giving 0.
    /// </summary>
    public int RemainingCount => _totalCount - _processedCount;

    public event Action<int>? Started;
    public event Action<int, int>? ProgressChanged;
    public event Action<PendingEnrichmentAutoAcceptCompleted>? Completed;

    public async Task<int> GetPendingItemCountAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.TrackMetadataEnrichments.CountAsync(e => e.EnrichmentStatus == MetadataEnrichmentService.PendingStatus, cancellationToken);
    }

    public async Task<PendingEnrichmentAutoAcceptStartResult> StartAutoAcceptAllPendingAsync(
        bool writeToFile, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // A second start reports the current run's remaining count instead of starting
            // anything.
            if (_isRunning)
                return new(PendingEnrichmentAutoAcceptStartStatus.AlreadyRunning, RemainingCount);
            _isRunning = true;
        }

        List<int> ids;
        try
        {
            await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
            // Oldest fetched first, with Id breaking ties so the order is the same for equal
            // timestamps.
            ids = await db.TrackMetadataEnrichments.AsNoTracking()
                .Where(e => e.EnrichmentStatus == MetadataEnrichmentService.PendingStatus)
                .OrderBy(e => e.FetchedAt).ThenBy(e => e.Id).Select(e => e.Id).ToListAsync(cancellationToken);
        }
        catch
        {
            // Without this, a failed or cancelled query would leave the service reporting a run
            // that never started, and every later start would return AlreadyRunning.
            _isRunning = false;
            throw;
        }
        // An empty queue releases the flag and raises no events.
        if (ids.Count == 0)
        {
            _isRunning = false;
            return new(PendingEnrichmentAutoAcceptStartStatus.NoPendingItems, 0);
        }

        // The counters are set before Started fires, so handlers reading TotalCount see the new
        // total.
        _totalCount = ids.Count;
        _processedCount = 0;
        Started?.Invoke(ids.Count);
        // The run outlives the caller (a settings save), so it takes no caller token.
        _ = Task.Run(() => RunAsync(ids, writeToFile));
        return new(PendingEnrichmentAutoAcceptStartStatus.Started, ids.Count);
    }

    private async Task RunAsync(IReadOnlyList<int> ids, bool writeToFile)
    {
        var accepted = 0;
        var failed = 0;
        // Every EnumerationField value is passed, so each item is accepted in full.
        var allFields = Enum.GetValues<EnrichmentField>();
        try
        {
            foreach (var id in ids)
            {
                try
                {
                    // False when the item left the queue meanwhile or holds no readable proposal.
                    if (await enrichmentService.ApplyApprovedEnrichmentFieldsAsync(id, allFields, writeToFile))
                        accepted++;
                    else
                        failed++;
                }
                catch (Exception ex)
                {
                    // A throwing item is logged and counted as failed, and the loop goes on to the
                    // next id.
                    logger.LogWarning(ex, "Auto-accepting pending enrichment {EnrichmentId} failed", id);
                    failed++;
                }
                // Increment returns the new count, so the third item reports (3, total).
                ProgressChanged?.Invoke(Interlocked.Increment(ref _processedCount), ids.Count);
            }
        }
        finally
        {
            // The flag is cleared before Completed fires, so a Completed handler can start a new
            // run.
            _isRunning = false;
            Completed?.Invoke(new PendingEnrichmentAutoAcceptCompleted(ids.Count, accepted, failed));
        }
    }
}
