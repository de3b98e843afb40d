/*
 * Queues an enrichment rescan on its schedule from one background loop that runs CheckAsync at
 * start and then each minute on the injected clock. A check reads the first UserPreferences row,
 * fills in schedule anchors and gets the next due time from CalendarSchedule. Once that time is
 * not later than now, it passes every track id to the enrichment service, queues the ones it
 * returns and stores the run time.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Maintenance;

/// <summary>
/// When the enrichment rescan schedule on UserPreferences comes due ("manual" never does), queues
/// every track that still has sources to enrich, then records the run.
/// </summary>
public sealed class EnrichmentRescanSchedulerService(
    IDbContextFactory<PelvaZoDbContext> factory,
    IMetadataEnrichmentService enrichment,
    IEnrichmentQueueService queue,
    ILogger<EnrichmentRescanSchedulerService> logger,
    TimeProvider? clock = null) : IEnrichmentRescanSchedulerService
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly object _sync = new();
    private Task? _loop;

    public Task Completion => _loop ?? Task.CompletedTask;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync) _loop ??= Task.Run(() => RunAsync(cancellationToken), cancellationToken);
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        await CheckAsync(ct);
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1), _clock);
        while (await timer.WaitForNextTickAsync(ct)) await CheckAsync(ct);
    }

    internal async Task CheckAsync(CancellationToken ct)
    {
        try
        {
            await using var db = await factory.CreateDbContextAsync(ct);
            var prefs = await db.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
            // There is no on/off switch here, unlike the backup scheduler; the schedule alone
            // decides whether a run is due.
            if (prefs is null) return;
            var now = _clock.GetUtcNow();
            if (SchedulePreferencesSnapshot.EnsureAnchors(prefs, now.UtcDateTime))
                await db.SaveChangesAsync(ct);

            var next = CalendarSchedule.NextUtc(
                prefs.EnrichmentRescanSchedule, prefs.EnrichmentRescanTime,
                CalendarSchedule.Basis(prefs.EnrichmentRescanScheduleAnchorUtc, prefs.EnrichmentRescanLastRunUtc, prefs.UpdatedAt),
                _clock.LocalTimeZone);
            if (next is null || next.Value > now) return;

            var ids = await db.Tracks.AsNoTracking().Select(t => t.Id).ToListAsync(ct);
            var pending = await enrichment.GetTrackIdsWithPendingSourcesAsync(ids, cancellationToken: ct);
            // EnqueueRangeAsync is skipped for an empty result, but the run is still recorded
            // below, so a rescan with nothing pending counts as done.
            if (pending.Count > 0) await queue.EnqueueRangeAsync(pending);

            prefs.EnrichmentRescanLastRunUtc = now.UtcDateTime;
            await db.SaveChangesAsync(ct);
            logger.LogInformation("Scheduled enrichment rescan queued {Count} tracks", pending.Count);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed, so the minute loop keeps running. No run
            // time is stored, so the schedule inputs stay unchanged.
            logger.LogError(ex, "Scheduled enrichment rescan failed");
        }
    }
}
