using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Maintenance;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Owns the scheduled music-similarity recompute. The cadence, window and
/// "previous run" live on UserPreferences, but the loop is engine-owned: a
/// minute tick asks the engine whether the schedule has come due and, if so,
/// kicks off RunScheduledAsync and records SimilarityComputationLastRunUtc.
/// The clock is injected so tests drive the schedule deterministically.
/// </summary>
public sealed class SimilaritySchedulerService : ISimilaritySchedulerService, IBackgroundWorker
{
    private readonly IDbContextFactory<PelvaZoDbContext> _factory;
    private readonly ISimilarityWarmupService _warmup;
    private readonly IEnrichmentQueueService _enrichment;
    private readonly IAiMetadataSuggestionQueueService _ai;
    private readonly ILogger<SimilaritySchedulerService> _logger;
    private readonly TimeProvider _clock;
    private readonly object _sync = new();

    private Task? _loop;

    public SimilaritySchedulerService(
        IDbContextFactory<PelvaZoDbContext> factory,
        ISimilarityWarmupService warmup,
        IEnrichmentQueueService enrichment,
        IAiMetadataSuggestionQueueService ai,
        ILogger<SimilaritySchedulerService> logger,
        TimeProvider? clock = null)
    {
        _factory = factory;
        _warmup = warmup;
        _enrichment = enrichment;
        _ai = ai;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
    }

    public Task Completion => _loop ?? Task.CompletedTask;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // Guarded by the lock so concurrent or repeated StartAsync calls share a single loop.
            _loop ??= Task.Run(() => RunAsync(cancellationToken), cancellationToken);
        }
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Check once immediately so a run that came due while the app was down starts without
        // waiting for the first one-minute tick.
        await CheckAsync(ct);
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1), _clock);
        while (await timer.WaitForNextTickAsync(ct)) await CheckAsync(ct);
    }

    internal async Task CheckAsync(CancellationToken ct)
    {
        try
        {
            await using var db = await _factory.CreateDbContextAsync(ct);
            // Only the lowest-Id preferences row drives the schedule; with no row there is nothing
            // to schedule.
            var prefs = await db.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
            if (prefs == null) return;

            // Record the schedule anchors if they are still missing.
            if (SchedulePreferencesSnapshot.EnsureAnchors(prefs, _clock.GetUtcNow().UtcDateTime))
                await db.SaveChangesAsync(ct);

            var next = CalendarSchedule.NextUtc(
                prefs.SimilarityComputationSchedule, prefs.SimilarityComputationTime,
                CalendarSchedule.Basis(prefs.SimilarityComputationScheduleAnchorUtc, prefs.SimilarityComputationLastRunUtc, prefs.UpdatedAt),
                _clock.LocalTimeZone);
            var due = next.HasValue && next.Value <= _clock.GetUtcNow();

            // A non-empty AI queue counts as backlog only when it can actually drain; a paused,
            // schedule-paused or cap-exhausted queue would otherwise block the recompute
            // indefinitely. A queue still processing counts as backlog in every case.
            var hasBacklog = _ai.IsProcessing || (_ai.RemainingCount > 0 && !_ai.IsSchedulePaused && !_ai.IsPaused && !_ai.IsCapExhausted);

            // Defer the run while the warmup, the enrichment queue or the AI
            // queue still has work in flight.
            if (!due || _warmup.IsRunning || _enrichment.RemainingCount > 0 || hasBacklog) return;

            var ran = await _warmup.RunScheduledAsync(ct);
            // If cancellation arrived during the run, stop here and leave the last-run time
            // unrecorded.
            ct.ThrowIfCancellationRequested();
            // A false result means no recompute happened, so the last-run time stays as it was and
            // the next tick tries again.
            if (!ran) return;
            // Reload first so that preference edits saved elsewhere while the long recompute ran
            // are not overwritten by this context's stale copy when the run time is saved.
            await db.Entry(prefs).ReloadAsync(ct);
            prefs.SimilarityComputationLastRunUtc = _clock.GetUtcNow().UtcDateTime;
            await db.SaveChangesAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Similarity schedule check failed");
        }
    }
}
