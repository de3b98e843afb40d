/*
 * Starts and stops the app's background workers as one unit, sharing one cancellation source that
 * is linked to the caller's start token. StartAsync runs each worker's start step in a fixed order
 * under a lifecycle semaphore. It logs and swallows each failure, so one broken worker does not
 * keep the rest from starting. In remote mode it marks itself started but launches nothing. When
 * the enrichment queue drains or settings change, it refreshes the AI schedule and starts AI
 * suggestions; these refresh tasks are kept in a list that shutdown waits on. StopAsync runs the
 * shutdown once: it cancels the shared token, then awaits discovery, the pending refreshes, warmup
 * and each worker's completion.
 */
using System.Collections.Generic;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Maintenance;
using PelvaZo.Services;
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Hosting;

public sealed class BackgroundTaskCoordinator : IBackgroundTaskCoordinator, IAsyncDisposable
{
    /// <summary>
    /// Serialises StartAsync and StopCoreAsync, so a stop waits for a start that is still running.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Lets only one AI refresh run at a time, whether it comes from startup, a drain event or a
    /// settings change.
    /// </summary>
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private readonly IDbContextFactory<PelvaZoDbContext> _factory;
    private readonly ISemanticTagService _semantic;
    private readonly IAiBatchSchedulerService _gate;
    private readonly IEnrichmentQueueService _enrichment;
    private readonly IAiMetadataSuggestionQueueService _ai;
    private readonly IDatabaseBackupSchedulerService _backups;
    private readonly IEnrichmentRescanSchedulerService _rescans;
    private readonly ISimilaritySchedulerService _similarity;
    private readonly ISimilarityWarmupService _warmup;
    private readonly INetworkDiscoveryService? _discovery;
    private readonly ILogger<BackgroundTaskCoordinator> _logger;
    private readonly IRemoteModeGate? _remoteMode;
    /// <summary>
    /// Every worker and refresh gets this token, and cancelling it is how shutdown reaches them. It
    /// stays null until StartAsync.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private bool _started;
    /// <summary>
    /// StartAsync reads this without taking the _callbacks lock. Once it is true, no start or new
    /// refresh is accepted.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Also serves as the lock that orders refresh registration against StopAsync. Completed tasks
    /// are pruned on each add.
    /// </summary>
    private readonly List<Task> _callbacks = [];
    private Task? _stopTask;
    /// <summary>
    /// Only these six have their Completion observed. Discovery and warmup are stopped separately.
    /// </summary>
    private IBackgroundWorker[] Workers => [_gate, _enrichment, _ai, _backups, _rescans, _similarity];

    public BackgroundTaskCoordinator(
        IDbContextFactory<PelvaZoDbContext> factory, ISemanticTagService semantic,
        IAiBatchSchedulerService gate, IEnrichmentQueueService enrichment,
        IAiMetadataSuggestionQueueService ai, IDatabaseBackupSchedulerService backups,
        IEnrichmentRescanSchedulerService rescans,
        ISimilaritySchedulerService similarity,
        ISimilarityWarmupService warmup,
        ILogger<BackgroundTaskCoordinator> logger,
        IRemoteModeGate? remoteMode = null, INetworkDiscoveryService? discovery = null)
    {
        _factory = factory; _semantic = semantic; _gate = gate; _enrichment = enrichment; _ai = ai; _backups = backups; _rescans = rescans; _similarity = similarity; _warmup = warmup; _logger = logger; _remoteMode = remoteMode; _discovery = discovery;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Start runs at most once, and a start after a stop request is ignored.
            if (_started || _stopping) return;
            _started = true;
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // _started and _lifetime are already set, so StopCoreAsync still cancels the token and
            // awaits the workers in remote mode.
            if (_remoteMode?.IsRemote == true) return;
            var ct = _lifetime.Token;

            await StartWorkerAsync("schedule anchors", async () =>
            {
                await using var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
                // The lowest-Id preferences row gets its schedule anchors. It is saved only when
                // EnsureAnchors reports a change, and a missing row is skipped.
                var p = await db.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
                if (p is not null &&
                    SchedulePreferencesSnapshot.EnsureAnchors(p, DateTime.UtcNow))
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }).ConfigureAwait(false);

            await StartWorkerAsync("semantic cache", () => _semantic.InitialiseAsync(ct)).ConfigureAwait(false);
            var gateReady = await StartWorkerAsync("AI schedule", () => _gate.StartAsync(ct)).ConfigureAwait(false);

            // The handler is subscribed before enrichment starts, so a drain raised during start
            // still triggers an AI refresh.
            _enrichment.QueueDrained += OnEnrichmentDrained;
            await StartWorkerAsync("enrichment", () => _enrichment.StartAsync(ct)).ConfigureAwait(false);
            // Suggestions start now only if the AI schedule started and nothing awaits enrichment.
            // For example, with 12 tracks remaining this is skipped and the drain event starts
            // them later.
            if (gateReady && _enrichment.RemainingCount == 0)
                await StartWorkerAsync("AI suggestions", () => RefreshAiAsync(ct)).ConfigureAwait(false);
            await StartWorkerAsync("database backups", () => _backups.StartAsync(ct)).ConfigureAwait(false);
            await StartWorkerAsync("enrichment rescan", () => _rescans.StartAsync(ct)).ConfigureAwait(false);
            await StartWorkerAsync("similarity schedule", () => _similarity.StartAsync(ct)).ConfigureAwait(false);
            if (_discovery is not null)
                await StartWorkerAsync("network discovery", () => _discovery.StartAsync(ct)).ConfigureAwait(false);
            foreach (var s in Workers) ObserveAsync(s.Completion);
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Returns false on failure. Cancellation is silent only once the lifetime is cancelled; any
    /// other exception is logged.
    /// </summary>
    private async Task<bool> StartWorkerAsync(string name, Func<Task> start)
    {
        try
        {
            await start().ConfigureAwait(false);
            _logger.LogInformation("Background service initialized: {Service}", name);
            return true;
        }
        catch (OperationCanceledException) when (_lifetime?.IsCancellationRequested == true) { return false; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Background service failed to initialize: {Service}", name);
            return false;
        }
    }

    private void OnEnrichmentDrained(int count)
    {
        lock (_callbacks)
        {
            // Checked under the lock, so no refresh is added after StopCoreAsync takes its
            // snapshot.
            if (_stopping || _lifetime is null) return;
            _callbacks.RemoveAll(t => t.IsCompleted);
            _callbacks.Add(ObserveAsync(RefreshAiAsync(_lifetime.Token)));
        }
    }
    private async Task RefreshAiAsync(CancellationToken ct)
    {
        await _refresh.WaitAsync(ct).ConfigureAwait(false);
        try { await _gate.RefreshAsync(ct).ConfigureAwait(false); await _ai.StartAsync(ct).ConfigureAwait(false); }
        finally { _refresh.Release(); }
    }

    /// <summary>
    /// Returns a finished task before start, during stop or in remote mode. The caller's token only
    /// ends the wait; the work runs on the lifetime token and stop still awaits it.
    /// </summary>
    public Task ApplySettingsAsync(CancellationToken cancellationToken = default)
    {
        lock (_callbacks)
        {
            if (!_started || _stopping || _remoteMode?.IsRemote == true || _lifetime is null) return Task.CompletedTask;
            var callback = ObserveAsync(ApplySettingsCoreAsync(_lifetime.Token));
            _callbacks.RemoveAll(t => t.IsCompleted);
            _callbacks.Add(callback);
            return callback.WaitAsync(cancellationToken);
        }
    }

    private async Task ApplySettingsCoreAsync(CancellationToken ct)
    {
        await _gate.RefreshAsync(ct).ConfigureAwait(false);
        if (_enrichment.RemainingCount == 0) await RefreshAiAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Never rethrows, so Task.WhenAll over these tasks during stop cannot throw.
    /// </summary>
    private async Task ObserveAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) when (_lifetime?.IsCancellationRequested == true) { }
        catch (Exception ex) { _logger.LogError(ex, "Background task failed"); }
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        lock (_callbacks)
        {
            // The first call creates the single stop task, and later calls, including
            // DisposeAsync, share it. Task.Run keeps the stop work from running while the lock is
            // held.
            if (_stopTask is null)
            {
                _stopping = true;
                _stopTask = Task.Run(StopCoreAsync);
            }
            return _stopTask.WaitAsync(cancellationToken);
        }
    }

    private async Task StopCoreAsync()
    {
        // Waits, without a timeout or token, for any running StartAsync to finish.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            _enrichment.QueueDrained -= OnEnrichmentDrained;
            // Nothing was started, so there is nothing to cancel or await.
            if (_lifetime is null) return;
            await _lifetime.CancelAsync().ConfigureAwait(false);
            if (_discovery is not null) await ObserveAsync(_discovery.StopAsync()).ConfigureAwait(false);
            Task[] callbacks;
            // Taken as a snapshot under the lock. Because _stopping is set, no entries can be
            // added afterwards.
            lock (_callbacks) callbacks = [.. _callbacks];
            await Task.WhenAll(callbacks).ConfigureAwait(false);
            await ObserveAsync(_warmup.StopAsync()).ConfigureAwait(false);
            foreach (var s in Workers) await ObserveAsync(s.Completion).ConfigureAwait(false);
        }
        finally { _lifecycle.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // The source is disposed only after the whole stop has finished.
        _lifetime?.Dispose();
    }
}
