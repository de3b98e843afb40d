/*
 * Runs enrichment requests in order on one background loop. Add puts (track, source) entries on a
 * locked linked list and releases a semaphore, and RunAsync takes entries one at a time until the
 * list is empty or paused. Each entry goes to the enrichment service, and the sources it reports
 * as deferred wait in _deferred until its SourceCooldownEnded event moves them back as per-source
 * entries. Events report progress, pausing and draining to listeners.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Background queue of tracks awaiting metadata enrichment, worked one track at a time through
/// IMetadataEnrichmentService. A whole-track entry runs every enabled source, a per-source entry
/// only its source. Sources deferred for a cooldown wait aside and are queued again when the
/// enrichment service reports their cooldown over.
/// </summary>
public sealed class EnrichmentQueueService : IEnrichmentQueueService
{
    private readonly IMetadataEnrichmentService _enrichment;
    private readonly IDbContextFactory<PelvaZoDbContext> _factory;
    private readonly ILogger<EnrichmentQueueService> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// A null Source means the whole track; a track can wait both as a whole-track entry and as
    /// per-source entries.
    /// </summary>
    private readonly LinkedList<(int TrackId, string? Source)> _queue = new();
    private readonly List<(int TrackId, string Source)> _deferred = [];
    /// <summary>
    /// Counts wake-ups. The loop drains the list on each one, so extra releases only cause an empty
    /// pass.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private Task? _loop;
    private bool _paused;
    private string? _currentTitle;

    public EnrichmentQueueService(
        IMetadataEnrichmentService enrichment,
        IDbContextFactory<PelvaZoDbContext> factory,
        ILogger<EnrichmentQueueService> logger)
    {
        _enrichment = enrichment;
        _factory = factory;
        _logger = logger;
        // The subscription is made in the constructor, so cooldown ends raised before StartAsync
        // still requeue entries. The handler runs on the raising thread and takes the lock.
        _enrichment.SourceCooldownEnded += OnCooldownEnded;
    }

    public int RemainingCount { get { lock (_sync) return _queue.Count; } }
    public int DeferredRetryCount { get { lock (_sync) return _deferred.Count; } }
    public string? CurrentTrackTitle => _currentTitle;
    public bool IsPaused => _paused;
    public Task Completion => _loop ?? Task.CompletedTask;

    public event Action<int>? TrackEnriched;
    public event Action<int>? QueueDrained;
    public event Action<bool>? PauseStateChanged;
    public event Action? StateChanged;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync) _loop ??= Task.Run(() => RunAsync(cancellationToken), cancellationToken);
        return Task.CompletedTask;
    }

    public Task EnqueueRangeAsync(IReadOnlyList<int> trackIds)
    {
        Add(trackIds.Select(id => (id, (string?)null)));
        return Task.CompletedTask;
    }

    public Task<int> EnqueuePerSourceAsync(IReadOnlyList<(int TrackId, string Source)> items) =>
        Task.FromResult(Add(items.Select(i => (i.TrackId, (string?)i.Source))));

    public void Pause() => SetPaused(true);
    public void Resume() => SetPaused(false);

    private void SetPaused(bool paused)
    {
        // Setting the same state again raises no events; resuming releases the signal so waiting
        // entries are taken at once.
        if (_paused == paused) return;
        _paused = paused;
        if (!paused) _signal.Release();
        PauseStateChanged?.Invoke(paused);
        StateChanged?.Invoke();
    }

    /// <summary>
    /// An entry already waiting is not queued twice. Returns how many entries were added.
    /// </summary>
    private int Add(IEnumerable<(int TrackId, string? Source)> items)
    {
        var added = 0;
        lock (_sync)
        {
            foreach (var item in items)
            {
                // Duplicates are checked against waiting entries only, comparing source names
                // ignoring case, so an entry being processed or deferred can be added again.
                if (_queue.Any(q => q.TrackId == item.TrackId && string.Equals(q.Source, item.Source, StringComparison.OrdinalIgnoreCase)))
                    continue;
                _queue.AddLast(item);
                added++;
            }
        }
        if (added > 0)
        {
            _signal.Release();
            StateChanged?.Invoke();
        }
        return added;
    }

    private void OnCooldownEnded(string source)
    {
        List<(int TrackId, string Source)> ready;
        lock (_sync)
        {
            ready = _deferred.Where(d => string.Equals(d.Source, source, StringComparison.OrdinalIgnoreCase)).ToList();
            // The removed tuples are the very ones taken from _deferred, so exact equality finds
            // them.
            _deferred.RemoveAll(ready.Contains);
        }
        if (ready.Count > 0) Add(ready.Select(r => (r.TrackId, (string?)r.Source)));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var processed = 0;
        while (true)
        {
            await _signal.WaitAsync(ct).ConfigureAwait(false);
            // Pause is checked before each take, so the track in progress finishes first.
            while (!_paused && TryTake(out var item))
            {
                ct.ThrowIfCancellationRequested();
                await ProcessAsync(item, ct).ConfigureAwait(false);
                processed++;
            }
            // The count carries across pauses: three processed, then a pause, then two more gives
            // one QueueDrained with 5.
            if (!_paused && processed > 0 && RemainingCount == 0)
            {
                QueueDrained?.Invoke(processed);
                processed = 0;
            }
        }
    }

    private bool TryTake(out (int TrackId, string? Source) item)
    {
        lock (_sync)
        {
            // On an empty list this yields (0, null), and the count check below returns false.
            item = _queue.First?.Value ?? default;
            if (_queue.Count == 0) return false;
            _queue.RemoveFirst();
            return true;
        }
    }

    private async Task ProcessAsync((int TrackId, string? Source) item, CancellationToken ct)
    {
        try
        {
            await using (var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false))
                _currentTitle = await db.Tracks.Where(t => t.Id == item.TrackId).Select(t => t.Title)
                    .FirstOrDefaultAsync(ct).ConfigureAwait(false) ?? $"Track #{item.TrackId}";
            StateChanged?.Invoke();
            var outcome = item.Source is null
                ? await _enrichment.EnrichTrackWithOutcomeAsync(item.TrackId, cancellationToken: ct).ConfigureAwait(false)
                : await _enrichment.EnrichTrackSourcesAsync(item.TrackId, [item.Source], cancellationToken: ct).ConfigureAwait(false);
            // Deferred sources are kept per track without duplicates until OnCooldownEnded
            // requeues them.
            lock (_sync)
                foreach (var source in outcome.DeferredSourceNames)
                    if (!_deferred.Contains((item.TrackId, source))) _deferred.Add((item.TrackId, source));
            if (outcome.EnrichedSourceCount > 0) TrackEnriched?.Invoke(item.TrackId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The entry is already off the list, so a failure is logged and not retried;
            // cancellation is not caught and ends the loop.
            _logger.LogError(ex, "Enrichment failed for track {TrackId}", item.TrackId);
        }
        finally
        {
            _currentTitle = null;
            StateChanged?.Invoke();
        }
    }
}
