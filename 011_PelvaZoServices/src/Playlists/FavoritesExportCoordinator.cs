/*
 * Keeps an auto-exported Favorites playlist file in step with the library, using one background
 * worker that coalesces refresh requests by generation number. Callers and library change events
 * raise a requested counter and wake the worker. The worker always takes the newest request,
 * reconciles the Favorites playlist and, when auto-export is enabled, writes an M3U file through
 * the export writer. Before publishing, a semaphore shared with settings saves re-checks the
 * configuration, so a pass overtaken by a newer request or a settings change does not publish.
 * Finished passes release every waiter they cover. StartAsync must run before SynchronizeAsync or
 * ExportAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PelvaZo.Services.Playlists;

/// <summary>Coordinates coalesced Favorites refreshes and optional auto-export.</summary>
public sealed class FavoritesExportCoordinator : IFavoritesExportCoordinator, IAsyncDisposable
{
    /// <summary>
    /// Guards the counters, flags, waiter list and status; observers are never notified while it is
    /// held.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Wake signal for the worker, capped at one count, so any number of requests made before the
    /// worker wakes collapse into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Held by SaveSettingsAsync across its read-persist-read sequence, and by an export pass
    /// through a PublicationLease, so a settings change and a file publication do not interleave.
    /// </summary>
    private readonly SemaphoreSlim _publication = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ILogger<FavoritesExportCoordinator> _logger;
    private readonly TimeProvider _clock;
    private readonly List<Waiter> _waiters = [];
    private IDbContextFactory<PelvaZo.Data.PelvaZoDbContext> _contexts;
    private FavoritesPlaylistReconciler _reconciler;
    private IPlaylistExportFileWriter _writer;
    private IFavoritesLibraryChangeNotifier _changes;
    private IRemoteModeGate _mode;
    /// <summary>
    /// _requested grows by one per accepted request and _completed holds the highest finished
    /// generation; the worker has work only while _completed is behind _requested.
    /// </summary>
    private long _requested;
    private long _completed;
    /// <summary>
    /// Bumped on every effective settings change, so a pass started under the old configuration
    /// fails the check in EnterPublicationAsync.
    /// </summary>
    private long _configurationEpoch;
    private bool _started;
    private bool _stopped;
    private Task _worker;
    /// <summary>
    /// Reconciliation error of the latest pass, or null; export-only failures never set it, so they
    /// show in Status but do not fault SynchronizeAsync.
    /// </summary>
    private Exception _reconciliationError;
    private FavoritesExportStatus _status =
        new(FavoritesExportState.Disabled, null, 0, 0, null, null);

    public FavoritesExportCoordinator(
        IDbContextFactory<PelvaZo.Data.PelvaZoDbContext> contexts,
        FavoritesPlaylistReconciler reconciler,
        IPlaylistExportFileWriter writer,
        IFavoritesLibraryChangeNotifier changes,
        ILogger<FavoritesExportCoordinator> logger = null,
        IRemoteModeGate mode = null,
        TimeProvider clock = null)
    {
        _contexts = contexts;
        _reconciler = reconciler;
        _writer = writer;
        _changes = changes;
        _mode = mode;
        _logger = logger ?? NullLogger<FavoritesExportCoordinator>.Instance;
        _clock = clock ?? TimeProvider.System;
    }

    public FavoritesExportStatus Status { get { lock (_sync) return _status; } }
    public event EventHandler<FavoritesExportStatus> StatusChanged;

    /// <summary>
    /// Calls each subscriber separately, so a throwing observer is logged and does not stop the
    /// others or the code that raised the change.
    /// </summary>
    private void Notify(FavoritesExportStatus status)
    {
        var changed = StatusChanged;
        if (changed is null) return;
        foreach (EventHandler<FavoritesExportStatus> observer in changed.GetInvocationList())
        {
            try { observer(this, status); }
            catch (Exception e) { _logger.LogWarning(e, "Favorites export status observer failed"); }
        }
    }

    private static string DisplayPath(Configuration config)
    {
        if (string.IsNullOrWhiteSpace(config.Path)) return null;
        // GetFullPath can reject a malformed path; the raw setting is shown then instead of
        // failing the status update.
        try { return System.IO.Path.GetFullPath(config.Path); }
        catch (Exception) { return config.Path; }
    }

    private void SetStatus(FavoritesExportState state, string destination, string error = null, bool published = false, bool clearSuccess = false)
    {
        FavoritesExportStatus snapshot;
        lock (_sync)
        {
            // The success time becomes now on a publication; otherwise the old timestamp survives
            // only if the destination is unchanged and clearSuccess is off. For example, switching
            // from a.m3u to b.m3u drops a.m3u's timestamp.
            var success = published
                ? _clock.GetUtcNow()
                : !clearSuccess && _status.DestinationPath == destination ? _status.LastSuccessfulExportUtc : null;
            _status = snapshot = new FavoritesExportStatus(state, destination, _requested, _completed, success, error);
        }
        Notify(snapshot);
    }

    private void EnsureLocal()
    {
        if (_mode?.IsRemote == true)
            throw new InvalidOperationException("Favorites auto-export is available for the local library only.");
    }

    /// <summary>
    /// Precondition for caller-driven work: local mode, StartAsync already called and StopAsync not
    /// yet called.
    /// </summary>
    private void EnsureRunning()
    {
        EnsureLocal();
        lock (_sync)
            if (!_started || _stopped)
                throw new InvalidOperationException("Favorites export coordinator is not running.");
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // In remote mode the worker never starts, so later EnsureRunning calls still throw.
        if (_mode?.IsRemote == true) return Task.CompletedTask;
        lock (_sync)
        {
            if (_stopped) throw new InvalidOperationException("Favorites export coordinator has stopped.");
            // Repeated starts are no-ops; after a stop the coordinator cannot restart because
            // _lifetime is already cancelled.
            if (_started) return Task.CompletedTask;
            _started = true;
            _changes.Changed += OnLibraryChanged;
            _worker = Task.Run(() => RunAsync(_lifetime.Token));
        }
        // Called outside the lock because RequestRefresh locks and notifies itself; it also wakes
        // the worker for generations requested before start.
        RequestRefresh();
        return Task.CompletedTask;
    }

    private void OnLibraryChanged(object sender, FavoritesLibraryChange change) => RequestRefresh();

    public long RequestRefresh()
    {
        if (_mode?.IsRemote == true) return 0;
        FavoritesExportStatus snapshot;
        long generation;
        lock (_sync)
        {
            // After stop no new generation is issued; the last one is returned instead.
            if (_stopped) return _requested;
            generation = ++_requested;
            _status = snapshot = _status with { State = FavoritesExportState.Pending, RequestedGeneration = generation, Error = null };
            // Releasing only at zero keeps the max-one semaphore from throwing on a second
            // release; before start nothing is released and the requests wait for StartAsync's own
            // refresh.
            if (_started && _wake.CurrentCount == 0) _wake.Release();
        }
        Notify(snapshot);
        return generation;
    }

    public async Task SynchronizeAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        EnsureRunning();
        var generation = RequestRefresh();
        Waiter waiter = null;
        Task completion;
        lock (_sync)
        {
            if (_stopped) throw new InvalidOperationException("Favorites export coordinator has stopped.");
            // A pass at or beyond this generation has already finished, so its stored
            // reconciliation error is reported without waiting.
            if (_completed >= generation)
            {
                completion = _reconciliationError is null
                    ? Task.CompletedTask
                    : Task.FromException(_reconciliationError);
            }
            else
            {
                // Asynchronous continuations keep CompletePass from running the caller's code
                // inline on the worker.
                waiter = new Waiter(generation, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
                _waiters.Add(waiter);
                completion = waiter.Completion.Task;
            }
        }
        try { await completion.WaitAsync(ct).ConfigureAwait(false); }
        finally
        {
            // Removing on every exit, including a cancelled wait, stops abandoned waiters from
            // piling up; it is a no-op if CompletePass or StopAsync already removed it.
            if (waiter is not null)
                lock (_sync) _waiters.Remove(waiter);
        }
    }

    public Task RetryAsync(CancellationToken ct = default) => SynchronizeAsync(ct);

    public async Task ExportAsync(string filePath, string format, bool useRelativePaths = false, CancellationToken ct = default)
    {
        EnsureRunning();
        var parsed = PlaylistExportRenderer.ParseFormat(format);
        // One-off export to a caller-chosen path and format; it passes no publication gate, so it
        // neither takes _publication nor checks generations or settings.
        await _writer.WriteAsync(filePath, async (destination, token) =>
        {
            var playlist = await _reconciler.ReconcileAsync(token).ConfigureAwait(false);
            var source = await _reconciler.ReadSnapshotAsync(playlist.Id, token).ConfigureAwait(false);
            return PlaylistExportRenderer.Render(source, parsed, destination, useRelativePaths);
        }, null, ct).ConfigureAwait(false);
    }

    private async Task<Configuration> ReadConfigurationAsync(CancellationToken ct)
    {
        await using var db = await _contexts.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Uses the preference row with the lowest Id; with no row, auto-export counts as disabled
        // with no path. Configuration is a record, so results compare by value.
        return await db.UserPreferences.AsNoTracking()
            .OrderBy(x => x.Id)
            .Select(x => new { x.FavoritesAutoExportEnabled, x.FavoritesAutoExportPath, x.FavoritesExportUseRelativePaths })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false) is { } value
                ? new Configuration(value.FavoritesAutoExportEnabled, value.FavoritesAutoExportPath, value.FavoritesExportUseRelativePaths)
                : new Configuration(false, null, false);
    }

    public async Task SaveSettingsAsync(Func<CancellationToken, Task> persistPreferences, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(persistPreferences);
        if (_mode?.IsRemote == true)
        {
            await persistPreferences(ct).ConfigureAwait(false);
            return;
        }
        Configuration changed = null;
        // Holding _publication across both reads and the persist keeps a running pass from
        // publishing in the middle of a settings change.
        await _publication.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var before = await ReadConfigurationAsync(ct).ConfigureAwait(false);
            await persistPreferences(ct).ConfigureAwait(false);
            // Read without the caller's token so that, once preferences are persisted,
            // cancellation cannot skip recording the change.
            var after = await ReadConfigurationAsync(CancellationToken.None).ConfigureAwait(false);
            // Saving identical settings bumps nothing and queues no refresh.
            if (before != after)
            {
                lock (_sync) _configurationEpoch++;
                changed = after;
            }
        }
        finally { _publication.Release(); }
        if (changed is not null)
        {
            // clearSuccess drops the last success time because it described the old settings.
            SetStatus(
                changed.Enabled ? FavoritesExportState.Pending : FavoritesExportState.Disabled,
                DisplayPath(changed), clearSuccess: true);
            RequestRefresh();
        }
    }

    /// <summary>
    /// Gate for the writer: returns a lease that keeps _publication held, or releases it and
    /// returns null when the pass is stale. Stale means stopped, a newer request exists, settings
    /// were saved since the pass began, or the stored configuration differs. For example, pass 4
    /// gating while _requested is 5 gets null.
    /// </summary>
    private async ValueTask<IAsyncDisposable> EnterPublicationAsync(long generation, long epoch, Configuration config, CancellationToken ct)
    {
        await _publication.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await ReadConfigurationAsync(ct).ConfigureAwait(false);
            lock (_sync)
            {
                if (!_stopped && _requested == generation && _configurationEpoch == epoch && current == config)
                    return new PublicationLease(_publication);
            }
            _publication.Release();
            return null;
        }
        catch { _publication.Release(); throw; }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // The outer loop sleeps until woken; the inner loop then runs passes back to back
                // until caught up or stopped.
                await _wake.WaitAsync(ct).ConfigureAwait(false);
                while (true)
                {
                    long generation;
                    long epoch;
                    lock (_sync)
                    {
                        if (_stopped || _completed >= _requested) break;
                        // Taking the newest generation coalesces requests: if 3, 4 and 5 arrive
                        // while pass 2 runs, the next pass uses 5 and also releases the waiters
                        // for 3 and 4.
                        generation = _requested;
                        epoch = _configurationEpoch;
                    }
                    await RunPassAsync(generation, epoch, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            // However the loop ends, the last reported state becomes Disabled.
            SetStatus(FavoritesExportState.Disabled, Status.DestinationPath);
        }
    }

    private async Task RunPassAsync(long generation, long epoch, CancellationToken ct)
    {
        Exception reconciliationError = null;
        var reconciled = false;
        Configuration config = null;
        try
        {
            // The configuration is read once; EnterPublicationAsync later compares it with a fresh
            // read to detect changes made meanwhile.
            config = await ReadConfigurationAsync(ct).ConfigureAwait(false);
            SetStatus(FavoritesExportState.Running, DisplayPath(config));
            // Reconciliation runs even when auto-export is disabled; the flag separates its
            // failures from export failures.
            var playlist = await _reconciler.ReconcileAsync(ct).ConfigureAwait(false);
            reconciled = true;
            if (!config.Enabled)
            {
                SetStatus(FavoritesExportState.Disabled, DisplayPath(config));
                return;
            }
            // Only .m3u and .m3u8 are accepted, in any case; an empty path also fails here and
            // ends as Failed status.
            var extension = string.IsNullOrWhiteSpace(config.Path) ? null : Path.GetExtension(config.Path).ToLowerInvariant();
            if (extension != ".m3u" && extension != ".m3u8")
                throw new ArgumentException("Choose an M3U or M3U8 destination for Favorites auto-export.");
            var result = await _writer.WriteAsync(
                config.Path,
                async (destination, token) =>
                {
                    var source = await _reconciler.ReadSnapshotAsync(playlist.Id, token).ConfigureAwait(false);
                    // Auto-export always renders M3U format with the configured relative-path
                    // choice.
                    return PlaylistExportRenderer.Render(
                        source, PlaylistExportFormat.M3u, destination, config.Relative);
                },
                token => EnterPublicationAsync(generation, epoch, config, token),
                ct).ConfigureAwait(false);
            if (result.Published) SetStatus(FavoritesExportState.Current, result.DestinationPath, published: true);
            else
            {
                // An unpublished result queues another refresh so the worker retries with the
                // newest state.
                RequestRefresh();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Only failures before reconciliation finished reach waiters.
            if (!reconciled) reconciliationError = ex;
            _logger.LogWarning(ex, "Favorites refresh/export failed");
            SetStatus(FavoritesExportState.Failed, config is null ? Status.DestinationPath : DisplayPath(config), ex.Message);
        }
        finally
        {
            // Runs on success, failure and cancellation, so the generation always counts as done.
            CompletePass(generation, reconciliationError);
        }
    }

    private void CompletePass(long generation, Exception error)
    {
        Waiter[] ready;
        FavoritesExportStatus snapshot;
        lock (_sync)
        {
            // Math.Max keeps _completed from moving backwards.
            _completed = Math.Max(_completed, generation);
            // Overwritten on each pass, so a successful pass clears an earlier reconciliation
            // error.
            _reconciliationError = error;
            ready = _waiters.Where(x => x.Generation <= _completed).ToArray();
            foreach (var waiter in ready) _waiters.Remove(waiter);
            // The state reverts to Pending if more requests arrived during the pass; otherwise the
            // pass's own final state stays.
            _status = snapshot = _status with
            {
                CompletedGeneration = _completed,
                RequestedGeneration = _requested,
                State = !_stopped && _requested > _completed ? FavoritesExportState.Pending : _status.State,
            };
        }
        Notify(snapshot);
        foreach (var waiter in ready)
        {
            if (error is null) waiter.Completion.TrySetResult();
            else waiter.Completion.TrySetException(error);
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        Task worker;
        Waiter[] waiters = [];
        bool first;
        lock (_sync)
        {
            // Only the first call unsubscribes, cancels the worker and waiters, and reports
            // Disabled; later calls just wait on the worker again.
            first = !_stopped;
            _stopped = true;
            worker = _worker;
            if (first)
            {
                waiters = _waiters.ToArray();
                _waiters.Clear();
            }
        }
        if (first)
        {
            _changes.Changed -= OnLibraryChanged;
            _lifetime.Cancel();
            // Pending SynchronizeAsync calls end as cancelled rather than waiting for passes that
            // will not run.
            foreach (var waiter in waiters) waiter.Completion.TrySetCanceled(_lifetime.Token);
            SetStatus(FavoritesExportState.Disabled, Status.DestinationPath);
        }
        if (worker is not null)
        {
            // Waits at most five seconds on the injected clock; a timeout is logged and shutdown
            // continues, while cancellation of ct still propagates.
            try { await worker.WaitAsync(TimeSpan.FromSeconds(5), _clock, ct).ConfigureAwait(false); }
            catch (TimeoutException e) { _logger.LogWarning(e, "Favorites worker exceeded the five-second shutdown wait"); }
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
    private sealed record Waiter(long Generation, TaskCompletionSource Completion);
    private sealed record Configuration(bool Enabled, string Path, bool Relative);
    /// <summary>
    /// Lease that EnterPublicationAsync hands to the writer; disposing it releases _publication.
    /// </summary>
    private sealed class PublicationLease : IAsyncDisposable
    {
        private SemaphoreSlim _gate;
        public PublicationLease(SemaphoreSlim gate) => _gate = gate;
        public ValueTask DisposeAsync() { _gate.Release(); return ValueTask.CompletedTask; }
    }
}
