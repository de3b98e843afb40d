using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Background queue of tracks awaiting AI metadata suggestions, worked one track at a time through
/// IAiMetadataSuggestionService. The queue stops while the user paused it, while the schedule
/// paused it, or after a usage cap was reached; a cap stop lifts by itself at CapResumeAt (a
/// minute for the per-minute cap, the next UTC midnight for the others) or through
/// ForceResumeCap.
/// </summary>
public sealed class AiMetadataSuggestionQueueService(
    IAiMetadataSuggestionService suggestions,
    IDbContextFactory<PelvaZoDbContext> factory,
    ILogger<AiMetadataSuggestionQueueService> logger,
    TimeProvider? clock = null) : IAiMetadataSuggestionQueueService
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly object _sync = new();
    private readonly LinkedList<int> _queue = new();
    private readonly SemaphoreSlim _signal = new(0);
    private Task? _loop;
    private volatile bool _processing;
    private string? _currentTitle;

    public int RemainingCount { get { lock (_sync) return _queue.Count; } }
    public bool IsProcessing => _processing;
    public string? CurrentTrackTitle => _currentTitle;
    public bool IsPaused { get; private set; }
    public bool IsSchedulePaused { get; private set; }
    public bool IsCapExhausted => CapResumeAt is { } at && at > _clock.GetUtcNow().UtcDateTime;
    public string? CapExhaustedReason { get; private set; }
    public DateTime? CapResumeAt { get; private set; }
    public Task Completion => _loop ?? Task.CompletedTask;

    public event Action<int>? QueueDrained;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync) _loop ??= Task.Run(() => RunAsync(cancellationToken), cancellationToken);
        _signal.Release();
        return Task.CompletedTask;
    }

    public Task EnqueueRangeAsync(IReadOnlyList<int> trackIds)
    {
        lock (_sync)
            foreach (var id in trackIds)
                if (!_queue.Contains(id)) _queue.AddLast(id);
        _signal.Release();
        return Task.CompletedTask;
    }

    public Task EnqueueAsync(int trackId) => EnqueueRangeAsync([trackId]);

    public void Pause() => IsPaused = true;
    public void Resume() { IsPaused = false; _signal.Release(); }
    public void PauseForSchedule() => IsSchedulePaused = true;
    public void ResumeForSchedule() { IsSchedulePaused = false; _signal.Release(); }

    public void ForceResumeCap()
    {
        CapResumeAt = null;
        CapExhaustedReason = null;
        _signal.Release();
    }

    private bool CanRun => !IsPaused && !IsSchedulePaused && !IsCapExhausted;

    private async Task RunAsync(CancellationToken ct)
    {
        var processed = 0;
        while (true)
        {
            // A cap stop is waited out by polling, so the queue resumes on its own.
            await _signal.WaitAsync(IsCapExhausted ? TimeSpan.FromMinutes(1) : Timeout.InfiniteTimeSpan, ct).ConfigureAwait(false);
            while (CanRun && TryPeek(out var trackId))
            {
                ct.ThrowIfCancellationRequested();
                if (!await ProcessAsync(trackId, ct).ConfigureAwait(false)) break;
                lock (_sync) _queue.Remove(trackId);
                processed++;
            }
            if (processed > 0 && RemainingCount == 0)
            {
                QueueDrained?.Invoke(processed);
                processed = 0;
            }
        }
    }

    private bool TryPeek(out int trackId)
    {
        lock (_sync)
        {
            trackId = _queue.First?.Value ?? 0;
            return _queue.Count > 0;
        }
    }

    /// <summary>
    /// Returns false when a cap stopped the call; the track then stays first in the queue.
    /// </summary>
    private async Task<bool> ProcessAsync(int trackId, CancellationToken ct)
    {
        _processing = true;
        try
        {
            await using (var db = await factory.CreateDbContextAsync(ct).ConfigureAwait(false))
                _currentTitle = await db.Tracks.Where(t => t.Id == trackId).Select(t => t.Title)
                    .FirstOrDefaultAsync(ct).ConfigureAwait(false) ?? $"Track #{trackId}";
            var result = await suggestions.GenerateSuggestionsAsync(trackId, cancellationToken: ct).ConfigureAwait(false);
            if (result.CapResult == CapCheckResult.Allowed) return true;
            var now = _clock.GetUtcNow().UtcDateTime;
            CapExhaustedReason = result.CapResult.ToString();
            CapResumeAt = result.CapResult == CapCheckResult.RpmCapExhausted ? now.AddMinutes(1) : now.Date.AddDays(1);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "AI metadata suggestion failed for track {TrackId}", trackId);
            return true;
        }
        finally
        {
            _processing = false;
            _currentTitle = null;
        }
    }
}
