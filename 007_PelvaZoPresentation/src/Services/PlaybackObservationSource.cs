/*
 * Turns playback control calls and audio player events into an ordered stream of immutable
 * observations, each tied to a handle that identifies one playback occurrence. All mutable state
 * changes under one lock, and new observations are queued there. Drain then delivers them outside
 * the lock, so subscribers never run while it is held. A start has two phases: BeginStart emits a
 * Pending observation, and CompleteStart or FailStart settles it once the player's real state is
 * known. For gapless players, a track registered with RegisterStaged becomes a fresh occurrence
 * when the player reports a transition away from the current token.
 */
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Presentation.Services;

public sealed class PlaybackObservationSource : IPlaybackObservationSource, IDisposable
{
    /// <summary>
    /// Guards the mutable fields below. The Observation event is read under it only to copy the
    /// subscriber list.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Observations waiting for delivery, in the order they were produced; Drain empties it.
    /// </summary>
    private readonly Queue<PlaybackObservation> _notifications = new();
    private readonly IAudioPlayer _audio;
    private readonly TimeProvider _clock;
    private readonly ILogger<PlaybackObservationSource> _logger;
    /// <summary>
    /// Latest observation of the live occurrence. Each Capture replaces it with an updated copy,
    /// and null means nothing is being tracked.
    /// </summary>
    private PlaybackObservation? _current;
    /// <summary>
    /// Next gapless track expected in the current sequence, promoted when a matching transition
    /// arrives.
    /// </summary>
    private (PlaybackTrackSnapshot Track, PlaybackTrackRequest Request)? _staged;
    /// <summary>
    /// First transition seen while a start was pending, replayed by CompleteStart.
    /// </summary>
    private BoundarySnapshot? _pendingBoundary;
    /// <summary>
    /// _pending is true between BeginStart and CompleteStart, FailStart or Stop. _draining marks a
    /// running delivery loop, so calls made during delivery only enqueue.
    /// </summary>
    private bool _pending, _draining, _disposed;

    /// <summary>
    /// Keeps the clock readings taken when a transition arrived, so a deferred promotion still
    /// reports the original time.
    /// </summary>
    private sealed record BoundarySnapshot(PlaybackTransitionEventArgs Boundary, long Timestamp, DateTimeOffset Utc);

    public event EventHandler<PlaybackObservation>? Observation;

    public PlaybackObservationSource(IAudioPlayer audioPlayer, TimeProvider timeProvider,
        ILogger<PlaybackObservationSource> logger)
    {
        _audio = audioPlayer; _clock = timeProvider; _logger = logger;
        _audio.TrackEnded += OnEnded;
        // Only gapless players report transitions; with other players each track ends through
        // TrackEnded alone.
        if (_audio is IGaplessAudioPlayer gapless) gapless.TrackTransitioned += OnTransition;
    }

    public PlaybackOccurrenceHandle? CurrentHandle { get { lock (_gate) return _current?.Handle; } }

    public PlaybackOccurrenceHandle BeginStart(PlaybackTrackSnapshot track, PlaybackTrackRequest? request = null)
    {
        PlaybackOccurrenceHandle handle;
        lock (_gate)
        {
            // After disposal the default handle is returned, and every later call rejects it
            // because the source is disposed.
            if (_disposed) return default;
            // Emits a final sample for the occurrence being replaced so its last listened interval
            // is not lost; nothing is emitted if that occurrence was still pending.
            Capture(PlaybackObservationKind.Sample);
            _staged = null; _pendingBoundary = null;
            handle = new PlaybackOccurrenceHandle(Guid.NewGuid());
            // The Pending observation starts at position zero, with the track's own duration and
            // the player's type name as backend id.
            _current = new PlaybackObservation(PlaybackObservationKind.Pending, handle, track, null,
                _audio.GetType().FullName ?? "audio", request?.SequenceId, request?.Token, TimeSpan.Zero,
                track.Duration, AudioPlayerState.Stopped, _clock.GetTimestamp());
            _pending = true;
            _notifications.Enqueue(_current);
        }
        Drain();
        return handle;
    }

    public bool CompleteStart(PlaybackOccurrenceHandle handle, bool prepared)
    {
        lock (_gate)
        {
            // The start is accepted only while it is still pending for this handle and the player
            // is already Paused (prepared) or Playing (otherwise). On false the occurrence stays
            // pending.
            if (_disposed || !_pending || _current?.Handle != handle ||
                _audio.State != (prepared ? AudioPlayerState.Paused : AudioPlayerState.Playing)) return false;
            _pending = false;
            // A prepared start gets no StartedUtc yet; Resume sets it on first play.
            _current = _current with { StartedUtc = prepared ? null : _clock.GetUtcNow() };
            var boundary = _pendingBoundary;
            if (boundary is not null)
            {
                // Preserve the boundary sample before its boundaries are overwritten.
                Capture(prepared ? PlaybackObservationKind.Prepared : PlaybackObservationKind.Started,
                    position: boundary.Boundary.PreviousPosition, includePending: true);
                _pendingBoundary = null;
                // Promote emits Ended at the held boundary and, if the staged track matches, a
                // Started for the next occurrence.
                Promote(boundary);
            }
            else Capture(prepared ? PlaybackObservationKind.Prepared : PlaybackObservationKind.Started, includePending: true);
        }
        Drain();
        return true;
    }

    /// <summary>
    /// Drops the pending occurrence without emitting anything, so subscribers only ever see its
    /// Pending observation.
    /// </summary>
    public void FailStart(PlaybackOccurrenceHandle handle)
    {
        lock (_gate)
        {
            if (_disposed || _current?.Handle != handle) return;
            _pending = false; _current = null; _staged = null; _pendingBoundary = null;
        }
    }

    public void Pause(PlaybackOccurrenceHandle handle) =>
        Control(handle, PlaybackObservationKind.Paused, AudioPlayerState.Paused);

    public void Resume(PlaybackOccurrenceHandle handle)
    {
        lock (_gate)
        {
            if (!Matches(handle) || _audio.State != AudioPlayerState.Playing) return;
            // An existing StartedUtc is kept; only an occurrence that was prepared and never
            // played gets one here.
            _current = _current! with { StartedUtc = _current.StartedUtc ?? _clock.GetUtcNow() };
            Capture(PlaybackObservationKind.Resumed, state: AudioPlayerState.Playing);
        }
        Drain();
    }

    public void Seek(PlaybackOccurrenceHandle handle, TimeSpan target)
    {
        lock (_gate)
        {
            if (!Matches(handle)) return;
            Capture(PlaybackObservationKind.Sample); // Complete the pre-seek listened interval.
            Capture(PlaybackObservationKind.Seeked, position: target);
        }
        Drain();
    }

    private void Control(PlaybackOccurrenceHandle handle, PlaybackObservationKind kind, AudioPlayerState state)
    {
        // Ignored while a start is pending or for a stale handle; unlike Resume, the player's
        // state is not checked.
        lock (_gate) { if (Matches(handle)) Capture(kind, state: state); }
        Drain();
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // includePending lets a still-pending occurrence emit Stopped, which closes its
            // Pending observation.
            if (_current is not null) Capture(PlaybackObservationKind.Stopped, state: AudioPlayerState.Stopped, includePending: true);
            _current = null; _pending = false; _staged = null; _pendingBoundary = null;
        }
        Drain();
    }

    public void Sample()
    {
        lock (_gate) { if (!_disposed) Capture(PlaybackObservationKind.Sample); }
        Drain();
    }

    private bool Matches(PlaybackOccurrenceHandle handle) => !_disposed && !_pending && _current?.Handle == handle;

    private void Capture(PlaybackObservationKind kind, TimeSpan? position = null, TimeSpan? duration = null,
        AudioPlayerState? state = null, bool includePending = false)
    {
        // A pending occurrence emits only when the caller asks, so samples never report player
        // position before the start is confirmed.
        if (_current is null || (_pending && !includePending)) return;
        // Duration comes from the explicit argument first, then a positive track duration, then
        // whatever the player reports.
        var observedDuration = duration ?? (_current.Track.Duration > TimeSpan.Zero ? _current.Track.Duration : _audio.Duration);
        _current = _current with
        {
            Kind = kind,
            Position = position ?? _audio.Position,
            Duration = observedDuration,
            State = state ?? _audio.State,
            Timestamp = _clock.GetTimestamp()
        };
        _notifications.Enqueue(_current);
    }

    private void OnEnded(object? sender, EventArgs args)
    {
        lock (_gate)
        {
            if (_disposed || _pending || _current is null) return;
            // A sequence-ended event closes only the occurrence it names; plain EventArgs end
            // whatever is current.
            if (args is PlaybackSequenceEndedEventArgs sequenceEnded && (_current.SequenceId != sequenceEnded.SequenceId || _current.Token != sequenceEnded.Token)) return;
            Capture(PlaybackObservationKind.Ended, state: AudioPlayerState.Stopped);
            _current = null;
        }
        Drain();
    }

    private void Drain()
    {
        // Only one loop runs at a time. A subscriber that calls back in adds to the queue, and the
        // outer loop delivers that next, keeping the order.
        lock (_gate) { if (_draining || _disposed) return; _draining = true; }
        while (true)
        {
            PlaybackObservation observation;
            Delegate[] subscribers;
            lock (_gate)
            {
                if (_disposed || _notifications.Count is 0) { _draining = false; return; }
                observation = _notifications.Dequeue();
                // The subscriber list is copied under the lock, so handlers added or removed
                // during delivery affect only later observations.
                subscribers = Observation?.GetInvocationList() ?? [];
            }
            foreach (var subscriber in subscribers)
            {
                // A failing subscriber is logged and skipped, so the rest still receive the
                // observation.
                try { ((EventHandler<PlaybackObservation>)subscriber)(this, observation); }
                catch (Exception ex) { _logger.LogWarning(ex, "Playback observation subscriber failed"); }
            }
        }
    }

    public void BindSequence(PlaybackOccurrenceHandle handle, PlaybackTrackRequest request)
    {
        lock (_gate)
        {
            // Sequence identity can be attached only while the start is pending.
            if (_disposed || !_pending || _current?.Handle != handle) return;
            _current = _current with { SequenceId = request.SequenceId, Token = request.Token };
        }
    }

    public void RegisterStaged(PlaybackTrackSnapshot track, PlaybackTrackRequest request)
    {
        lock (_gate)
        {
            // A staged track must belong to the current sequence and carry a token different from
            // the one playing.
            if (_disposed || _current?.SequenceId != request.SequenceId || _current.Token == request.Token) return;
            _staged = (track, request);
        }
    }

    /// <summary>
    /// Clears the staged track only if both sequence and token match, so a stale invalidation
    /// cannot drop a newer registration.
    /// </summary>
    public void InvalidateStaged(PlaybackTrackRequest request)
    {
        lock (_gate)
            if (_staged?.Request.SequenceId == request.SequenceId && _staged.Value.Request.Token == request.Token) _staged = null;
    }

    public void ResetSequence()
    {
        lock (_gate)
        {
            _staged = null;
            _pendingBoundary = null;
            // With the ids cleared, later transitions and sequence-ended events no longer match,
            // so they leave this occurrence alone.
            if (_current is not null) _current = _current with { SequenceId = null, Token = null };
        }
    }

    private void OnTransition(object? sender, PlaybackTransitionEventArgs boundary)
    {
        lock (_gate)
        {
            if (_disposed || (_current?.SequenceId != boundary.SequenceId || _current.Token != boundary.PreviousToken)) return;
            var stamped = new BoundarySnapshot(boundary, _clock.GetTimestamp(), _clock.GetUtcNow());
            // While a start is pending, only the first boundary is kept, and nothing is emitted
            // until CompleteStart.
            if (_pending) { _pendingBoundary ??= stamped; return; }
            Promote(stamped);
        }
        Drain();
    }

    private void Promote(BoundarySnapshot snapshot)
    {
        var boundary = snapshot.Boundary;
        // Checked again because a held boundary is promoted later, from CompleteStart.
        if (_current is null || _current.SequenceId != boundary.SequenceId || _current.Token != boundary.PreviousToken) return;
        _current = _current with
        {
            Kind = PlaybackObservationKind.Ended,
            Position = boundary.PreviousPosition,
            Duration = boundary.PreviousDuration,
            State = AudioPlayerState.Stopped,
            Timestamp = snapshot.Timestamp
        };
        _notifications.Enqueue(_current);
        // Example: the current token is A and the transition reports A to B. Unless B was
        // registered for this sequence, the old occurrence ends and tracking stops.
        if (_staged is not { } staged || staged.Request.SequenceId != boundary.SequenceId || staged.Request.Token != boundary.CurrentToken)
        {
            _logger.LogWarning("Unregistered gapless playback token {Token} in sequence {Sequence}",
                boundary.CurrentToken, boundary.SequenceId);
            _current = null; _staged = null;
            return;
        }
        // The next occurrence gets a new handle and begins at the player's reported position. If
        // the reported duration is not positive, it uses the staged track's duration.
        _current = new PlaybackObservation(PlaybackObservationKind.Started, new PlaybackOccurrenceHandle(Guid.NewGuid()),
            staged.Track, snapshot.Utc, _current.BackendId, boundary.SequenceId, boundary.CurrentToken,
            boundary.CurrentPosition, boundary.CurrentDuration > TimeSpan.Zero ? boundary.CurrentDuration : staged.Track.Duration,
            AudioPlayerState.Playing, snapshot.Timestamp);
        _staged = null;
        _notifications.Enqueue(_current);
    }

    public void Dispose()
    {
        lock (_gate) { if (_disposed) return; _disposed = true; _current = null; _notifications.Clear(); }
        // Unsubscribing happens outside the lock; a handler already running sees _disposed and
        // returns.
        _audio.TrackEnded -= OnEnded;
        if (_audio is IGaplessAudioPlayer gapless) gapless.TrackTransitioned -= OnTransition;
    }
}
