using System.Collections.Concurrent;
using PelvaZo.Domain.Models;
using NAudio.Wave;

namespace PelvaZo.Playback.NAudio;

/// <summary>
/// Feeds the output device from the active track and, when it runs out, goes on within the same
/// read with the staged next track if its lease can still be consumed. Each switch, and each
/// staged track that is dropped, leaves a notice; the player disposes released sources and raises
/// the transitions from its worker, never from the device thread.
/// </summary>
public sealed class GaplessSampleRouter : ISampleProvider, IDisposable
{
    private readonly object _sync = new();
    private readonly ConcurrentQueue<Notice> _notices = new();
    private PlaybackTrackSource _active;
    private PlaybackTrackSource? _staged;
    private PlaybackTransitionLease? _stagedLease;
    private volatile bool _reading;
    private volatile bool _exhausted;
    private bool _disposed;

    public GaplessSampleRouter(PlaybackTrackSource active)
    {
        _active = active;
    }

    public readonly record struct Notice(PlaybackTransitionEventArgs? Transition, PlaybackTrackSource? ReleasedSource);

    public PlaybackTrackSource Active
    {
        get { lock (_sync) return _active; }
    }

    public WaveFormat WaveFormat => _active.WaveFormat;

    /// <summary>
    /// True once the active track ended with no next track to go on with.
    /// </summary>
    public bool IsExhausted => _exhausted;

    public bool IsReading => _reading;

    /// <summary>
    /// Takes ownership of the next track; false (leaving it with the caller) once disposed or when
    /// its sample rate or channels differ from the active track's.
    /// </summary>
    public bool StageNext(PlaybackTrackSource next, PlaybackTransitionLease lease)
    {
        lock (_sync)
        {
            if (_disposed || next.WaveFormat.SampleRate != WaveFormat.SampleRate ||
                next.WaveFormat.Channels != WaveFormat.Channels)
                return false;
            ReleaseStaged();
            _staged = next;
            _stagedLease = lease;
            return true;
        }
    }

    public bool HasStaged(PlaybackTransitionLease lease, Guid token)
    {
        lock (_sync) return ReferenceEquals(_stagedLease, lease) && _staged?.Request.Token == token;
    }

    public void InvalidateNext()
    {
        lock (_sync) ReleaseStaged();
    }

    /// <summary>
    /// Seeks the active track; playback can go on from there even after it was exhausted.
    /// </summary>
    public void Reposition(TimeSpan position)
    {
        lock (_sync)
        {
            _active.Seek(position);
            _exhausted = false;
        }
    }

    public bool TryDequeueNotice(out Notice notice) => _notices.TryDequeue(out notice);

    public int Read(Span<float> buffer)
    {
        lock (_sync)
        {
            if (_disposed) return 0;
            _reading = true;
            try
            {
                var total = _active.Read(buffer);
                while (total < buffer.Length && _staged != null)
                {
                    var next = _staged;
                    var lease = _stagedLease!;
                    _staged = null;
                    _stagedLease = null;
                    // A lease revoked meanwhile means the queue moved on: the staged track is not
                    // played, and the active one ends here.
                    if (!lease.TryConsume())
                    {
                        _notices.Enqueue(new Notice(null, next));
                        break;
                    }

                    var previous = _active;
                    _active = next;
                    _notices.Enqueue(new Notice(new PlaybackTransitionEventArgs(
                        next.Request.SequenceId, previous.Request.Token, next.Request.Token,
                        previous.Position, previous.Duration, next.Position, next.Duration), previous));
                    total += _active.Read(buffer[total..]);
                }
                if (total < buffer.Length) _exhausted = true;
                return total;
            }
            finally
            {
                _reading = false;
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            ReleaseStaged();
            _active.Dispose();
            while (_notices.TryDequeue(out var notice)) notice.ReleasedSource?.Dispose();
        }
    }

    private void ReleaseStaged()
    {
        if (_staged != null) _notices.Enqueue(new Notice(null, _staged));
        _staged = null;
        _stagedLease?.Revoke();
        _stagedLease = null;
    }
}
