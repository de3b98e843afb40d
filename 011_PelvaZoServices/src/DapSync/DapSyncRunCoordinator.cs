/*
 * Runs one DAP sync at a time. ExecuteAsync admits a run under a one-slot semaphore, peeks the
 * cached plan and marks the state active. It then hands the work to RunAsync on the thread pool
 * and awaits a completion source. RunAsync holds a target lease, takes the validated plan, opens a
 * journal run and applies recovery. It publishes audio files, then verifies references and
 * publishes playlists for each profile, and finishes the journal. State is shared under _sync and
 * pushed to StateChanged outside the lock. StartAsync must precede ExecuteAsync, and StopAsync
 * cancels the live run and waits up to five seconds.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.Extensions.Logging;
using System.Runtime.ExceptionServices;

namespace PelvaZo.Services.DapSync;

public sealed class DapSyncRunCoordinator : IDapSyncRunCoordinator, IAsyncDisposable
{
    private readonly DapSyncPlanner _planner; private readonly DapTargetAccess _targets; private readonly DapFilePublisher _publisher;
    private readonly DapSyncRecovery _recovery; private readonly DapSyncJournal _journal; private readonly TimeProvider _clock; private readonly ILogger<DapSyncRunCoordinator> _logger; private readonly IRemoteModeGate? _mode;
    /// <summary>
    /// _sync guards _state, _runCancellation, _worker, _started, _stopped and _stopTask. _admission
    /// serialises ExecuteAsync and MutateAsync, so a device change cannot slip in between the
    /// IsActive check and a run becoming active.
    /// </summary>
    private readonly object _sync = new(); private readonly SemaphoreSlim _admission = new(1, 1);
    private CancellationTokenSource? _runCancellation; private Task<DapSyncResult>? _worker; private DapSyncRunState _state = new(null, null, false, null); private bool _started, _stopped; private Task? _stopTask;

    internal DapSyncRunCoordinator(DapSyncPlanner planner, DapTargetAccess targets, DapFilePublisher publisher, DapSyncRecovery recovery, DapSyncJournal journal, TimeProvider clock, ILogger<DapSyncRunCoordinator> logger, IRemoteModeGate? mode = null)
    { _planner = planner; _targets = targets; _publisher = publisher; _recovery = recovery; _journal = journal; _clock = clock; _logger = logger; _mode = mode; }

    /// <summary>
    /// The lock only makes the read consistent; the state record is replaced with `with` rather
    /// than mutated, so callers keep a stable snapshot.
    /// </summary>
    public DapSyncRunState State { get { lock (_sync) return _state; } }
    public event EventHandler<DapSyncRunState>? StateChanged;
    private void EnsureLocal() { if (_mode?.IsRemote == true) throw new InvalidOperationException("DAP sync requires the local library."); }
    /// <summary>
    /// Sets only _started; once StopAsync has set _stopped, starting again throws.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default) { ct.ThrowIfCancellationRequested(); lock (_sync) { if (_stopped) throw new InvalidOperationException("DAP coordinator has stopped."); _started = true; } return Task.CompletedTask; }

    /// <summary>
    /// A null deviceId is blocked by any active run. For example, an active run on device 3 blocks
    /// 3 and null but lets 4 through. The action runs while _admission is held, so no sync can be
    /// admitted until it returns.
    /// </summary>
    internal async Task MutateAsync(int? deviceId, Func<Task> action, CancellationToken ct)
    {
        EnsureLocal(); await _admission.WaitAsync(ct).ConfigureAwait(false);
        try { lock (_sync) if (_state.IsActive && (deviceId is null || _state.DeviceId == deviceId)) throw new InvalidOperationException("Wait for the active sync before changing this device."); await action().ConfigureAwait(false); }
        finally { _admission.Release(); }
    }

    public async Task<DapSyncResult> ExecuteAsync(Guid previewToken, IProgress<DapSyncProgress>? progress = null, CancellationToken ct = default)
    {
        EnsureLocal(); await _admission.WaitAsync(ct).ConfigureAwait(false); DapSyncPlan cached; CancellationTokenSource cancellation; Guid id; TaskCompletionSource<DapSyncResult> completion; DapSyncRunState started;
        try
        {
            lock (_sync) { if (!_started || _stopped) throw new InvalidOperationException("DAP coordinator is not running."); if (_state.IsActive) throw new InvalidOperationException("Another DAP sync is already running."); }
            // The plan is only peeked here; RunAsync takes and validates it again under the target
            // lease.
            cached = await _planner.PeekAsync(previewToken, ct).ConfigureAwait(false);
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct); id = Guid.NewGuid();
            // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
            // inline inside RunAsync's TrySetResult.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sync)
            {
                // StopAsync does not take _admission and may have run during the peek, so _stopped
                // is checked again. The linked source is disposed here because it was never
                // stored.
                if (_stopped) { cancellation.Dispose(); throw new InvalidOperationException("DAP coordinator has stopped."); }
                // _worker is the completion task rather than the Task.Run task, so StopAsync waits
                // for the result to settle.
                _runCancellation = cancellation; _worker = completion.Task; _state = started = new(id, cached.Preview.DeviceId, true, null);
            }
        }
        finally { _admission.Release(); }
        // Raised after the lock and semaphore are released, so handlers can read State or call
        // CancelAsync.
        Notify(started);
        _ = Task.Run(() => RunAsync(id, cached, progress, cancellation, completion));
        // Cancelling ct reaches the run through the linked source; the await itself still waits
        // for settlement.
        return await completion.Task.ConfigureAwait(false);
    }

    private async Task RunAsync(Guid id, DapSyncPlan cached, IProgress<DapSyncProgress>? progress, CancellationTokenSource cancellation, TaskCompletionSource<DapSyncResult> completion)
    {
        // A non-null recoveryId means the journal holds a run that needs a terminal record.
        // failedPath is the last file attempted.
        CancellationToken token = cancellation.Token; Guid? recoveryId = null; DapSyncResult? result = null; Exception? failure = null; string? failedPath = null;
        int completed = 0; int recovered = 0;
        // completed counts files published in this run, and recovered keeps the last
        // CompletedFiles from the Recovering phase. With 4 recovered and 2 published, a report
        // shows 6 of TotalFiles.
        var reporter = new DapProgressReporter(new InlineProgress(update =>
        {
            if (update.Phase == DapSyncPhase.Recovering) recovered = update.CompletedFiles;
            var published = update with { RunId = id, DeviceId = cached.Preview.DeviceId, CompletedFiles = completed + recovered, TotalFiles = cached.TotalFiles };
            SetProgress(published);
            // A throwing progress observer is logged so it cannot abort the sync.
            try { progress?.Report(published); } catch (Exception exception) { _logger.LogWarning(exception, "DAP progress observer failed"); }
        }), _clock);
        try
        {
            // The lease covers the whole run and is disposed before the catch block runs.
            await using (await _targets.AcquireLeaseAsync(cached.Preview.TargetId, cached.RootPath, token).ConfigureAwait(false))
            {
                DapSyncPlan plan = await _planner.TakeValidatedAsync(cached.Preview.Token, token, reporter).ConfigureAwait(false);
                recoveryId = await _journal.BeginRunAsync(plan, token, id).ConfigureAwait(false);
                await _recovery.ApplyAsync(plan, id, reporter, token).ConfigureAwait(false);
                foreach (DapPlannedFile file in plan.Files.Where(static x => x.Kind == DapSyncFileKind.Audio))
                {
                    failedPath = file.RelativePath; await _publisher.PublishAsync(id, plan, file, reporter, token).ConfigureAwait(false);
                    completed++; reporter.Report(new(id, cached.Preview.DeviceId, DapSyncPhase.Publishing, completed + recovered, cached.TotalFiles, 0, 0, file.RelativePath));
                }
                foreach (DapPlannedProfile profile in plan.Profiles)
                {
                    // Cancellation is checked before each profile's reference verification.
                    token.ThrowIfCancellationRequested(); await _publisher.VerifyReferencesAsync(plan, profile, token, reporter, id).ConfigureAwait(false);
                    foreach (DapPlannedFile file in plan.Files.Where(x => x.Kind == DapSyncFileKind.Playlist && x.ProfileId == profile.ProfileId))
                    { failedPath = file.RelativePath; await _publisher.PublishAsync(id, plan, file, reporter, token).ConfigureAwait(false); completed++; reporter.Report(new(id, cached.Preview.DeviceId, DapSyncPhase.Publishing, completed + recovered, cached.TotalFiles, 0, 0, file.RelativePath)); }
                    // This call gets no token, so a profile whose playlists are published is
                    // recorded even if cancellation arrives now.
                    await _journal.CompleteProfileAsync(id, profile.ProfileId).ConfigureAwait(false);
                }
                // Last cancellation point before the journal marks the run Completed.
                token.ThrowIfCancellationRequested();
                result = await _journal.FinishRunAsync(id, DapSyncOutcome.Completed, Array.Empty<DapSyncPreviewItem>()).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // After the final publish, failedPath still names the last file, so a later failure is
            // logged against that path.
            Exception toSettle = exception; _logger.LogWarning(exception, "DAP sync stopped at {Path}", failedPath);
            if (recoveryId is not null)
            {
                // Only runs that reached the journal get a terminal record; the outcome maps
                // cancellation to Cancelled, InvalidOperationException to
                // Conflicted and anything else to Failed.
                try { result = await _journal.FinishRunAsync(id, exception is OperationCanceledException ? DapSyncOutcome.Cancelled : exception is InvalidOperationException ? DapSyncOutcome.Conflicted : DapSyncOutcome.Failed, new[] { new DapSyncPreviewItem(null, null, failedPath ?? cached.RootPath, DapSyncAction.Failed, exception.Message) }).ConfigureAwait(false); }
                catch (Exception terminal) { toSettle = new AggregateException("Sync stopped; terminal status could not be persisted. Create a fresh recovery preview.", exception, terminal); }
            } else toSettle = exception;
            // When the terminal write failed, toSettle is an AggregateException carrying both the
            // run error and the journal error.
            failure = toSettle;
        }
        finally { DapSyncRunState terminal; lock (_sync) { _runCancellation = null; terminal = _state with { IsActive = false }; _state = terminal; } cancellation.Dispose(); Notify(terminal); }
        // Completion settles only after the state turns inactive, so a caller resuming from
        // ExecuteAsync sees IsActive false.
        if (result is not null) completion.TrySetResult(result); else completion.TrySetException(failure ?? new InvalidOperationException("Sync did not settle."));
    }

    private void SetProgress(DapSyncProgress progress)
    {
        DapSyncRunState changed;
        // Drops updates from another run or from a run that has already ended.
        lock (_sync) { if (_state.RunId != progress.RunId || !_state.IsActive) return; _state = changed = _state with { Progress = progress }; }
        Notify(changed);
    }
    private void Notify(DapSyncRunState state)
    { var handler = StateChanged; if (handler is null) return; foreach (EventHandler<DapSyncRunState> item in handler.GetInvocationList()) try { item(this, state); } catch (Exception exception) { _logger.LogWarning(exception, "DAP state observer failed"); } }
    /// <summary>
    /// Returns false for an unknown or finished run. It only requests cancellation and does not
    /// wait for the run to stop.
    /// </summary>
    public Task<bool> CancelAsync(Guid runId, CancellationToken ct = default) { ct.ThrowIfCancellationRequested(); lock (_sync) if (_state.IsActive && _state.RunId == runId && _runCancellation is not null) { _runCancellation.Cancel(); return Task.FromResult(true); } return Task.FromResult(false); }
    public Task StopAsync(CancellationToken ct = default)
    { Task task; lock (_sync) { if (_stopTask is null) { _stopped = true; _runCancellation?.Cancel(); _stopTask = WaitForShutdownAsync(_worker); } task = _stopTask; } return task.WaitAsync(ct); }

    private async Task WaitForShutdownAsync(Task? worker)
    {
        if (worker is null) return;
        // The wait uses _clock, so the five-second limit follows the injected TimeProvider. A
        // faulted worker is logged and not rethrown, so shutdown completes either way.
        try { await worker.WaitAsync(TimeSpan.FromSeconds(5), _clock, CancellationToken.None).ConfigureAwait(false); }
        catch (TimeoutException exception) { _logger.LogWarning(exception, "DAP worker exceeded five-second shutdown wait"); }
        catch (Exception exception) when (worker.IsCompleted) { _logger.LogWarning(exception, "DAP worker settled with an error during shutdown"); }
    }
    /// <summary>
    /// Disposal is a stop with no caller cancellation.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
    /// <summary>
    /// Invokes the callback synchronously on the reporting thread, with no captured context.
    /// </summary>
    private sealed class InlineProgress(Action<DapSyncProgress> action) : IProgress<DapSyncProgress> { public void Report(DapSyncProgress value) => action(value); }
}
