/*
 * Throttles session-state checkpoints by keeping only the latest submitted update. A one-shot
 * timer sends that update once the minimum interval since the previous flush has passed. The
 * timer, an explicit FlushAsync and DisposeAsync all take the pending update under one lock and
 * call the flush delegate outside it.
 */
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

public sealed class SessionCheckpointCoalescer : IAsyncDisposable
{
    private readonly Func<SessionStateUpdateDto, CancellationToken, Task> _flush;
    private readonly TimeSpan _minInterval;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private SessionStateUpdateDto? _pending;
    private long _lastFlushTimestamp;
    private bool _hasFlushed;
    private ITimer? _timer;
    private bool _disposed;

    public SessionCheckpointCoalescer(
        Func<SessionStateUpdateDto, CancellationToken, Task> flush,
        TimeSpan? minInterval = null,
        TimeProvider? timeProvider = null)
    {
        _flush = flush ?? throw new ArgumentNullException(nameof(flush));
        // With a zero interval, each Submit arms the timer to fire at once.
        _minInterval = minInterval ?? TimeSpan.FromSeconds(5);
        _time = timeProvider ?? TimeProvider.System;
    }

    public void Submit(SessionStateUpdateDto update)
    {
        if (update is null)
        {
            throw new ArgumentNullException(nameof(update));
        }

        lock (_gate)
        {
            if (_disposed)
            {
                // Updates submitted after disposal are dropped silently.
                return;
            }

            // Replaces any unsent update. Re-arming measures from the last flush, not from now, so
            // repeated submits never push a send past the interval.
            _pending = update;
            ScheduleLocked();
        }
    }

    public async Task FlushAsync(CancellationToken ct = default)
    {
        SessionStateUpdateDto? snapshot;
        lock (_gate)
        {
            snapshot = _pending;
            _pending = null;
            // These steps run even when nothing is pending, so an empty flush still restarts the
            // interval.
            _lastFlushTimestamp = _time.GetTimestamp();
            _hasFlushed = true;
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        if (snapshot is not null)
        {
            // If the delegate throws, the exception reaches the caller and the taken update is
            // lost.
            await _flush(snapshot, ct).ConfigureAwait(false);
        }
    }

    private void ScheduleLocked()
    {
        var wait = _minInterval;
        // Before the first flush the full interval is waited. Afterwards only the remainder is
        // waited: with 5 s and a flush 2 s ago the wait is 3 s, and with a flush 7 s ago it is
        // zero.
        if (_hasFlushed)
        {
            var elapsed = _time.GetElapsedTime(_lastFlushTimestamp);
            wait = elapsed >= _minInterval
                ? TimeSpan.Zero
                : _minInterval - elapsed;
        }

        if (_timer is null)
        {
            // The timer is created disarmed and reused for every submit.
            _timer = _time.CreateTimer(_ => _ = TimerFlushAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        _timer.Change(wait, Timeout.InfiniteTimeSpan);
    }

    private async Task TimerFlushAsync()
    {
        try
        {
            // Failures of a timer-driven flush are swallowed.
            await FlushAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        ITimer? timer;
        lock (_gate)
        {
            // Clearing the timer first makes the final flush's timer change a no-op.
            _disposed = true;
            timer = _timer;
            _timer = null;
        }

        try
        {
            // Any pending update is sent before the timer is disposed, and a failure here is
            // swallowed.
            await FlushAsync().ConfigureAwait(false);
        }
        catch
        {
        }

        if (timer is not null)
        {
            await timer.DisposeAsync().ConfigureAwait(false);
        }
    }
}
