/*
 * Adds up how long one playback occurrence was actually heard from consecutive observations, and
 * reports whether that makes it eligible for scrobbling. Time is credited only between a Playing
 * observation and the next in-play or closing observation, bounded by both clock time and position
 * advance.
 */
using PelvaZo.Domain.Enums;

namespace PelvaZo.Presentation.Services;

public sealed class ScrobblingListeningAccumulator(TimeProvider timeProvider)
{
    private PlaybackObservation? _previous;
    private TimeSpan _duration;
    // Unconsumed skew must remain causal: a seek or recovered sample resets it.
    private TimeSpan _unusedElapsed;
    public TimeSpan Listened { get; private set; }
    /// <summary>
    /// Example: a 200-second track needs 100 seconds heard and a 600-second track needs 240; tracks
    /// of 30 seconds or less never qualify.
    /// </summary>
    public bool IsEligible => _duration > TimeSpan.FromSeconds(30)
        && Listened.TotalSeconds >= Math.Min(_duration.TotalSeconds / 2, 240);

    public void Observe(PlaybackObservation observation)
    {
        var previous = _previous;
        if (previous?.Handle != observation.Handle)
            // A new immutable occurrence starts at zero even when the track is the same.
            (Listened, _duration, _unusedElapsed, previous) = (TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, null);
        if (observation.Duration > TimeSpan.Zero) _duration = observation.Duration;
        // Boundary observations mark a new listening point and never credit the interval before
        // them.
        var boundary = observation.Kind
            is PlaybackObservationKind.Pending or PlaybackObservationKind.Prepared
            or PlaybackObservationKind.Started or PlaybackObservationKind.Resumed
            or PlaybackObservationKind.Seeked;
        var pausedHandoff = observation.Kind is PlaybackObservationKind.Paused or PlaybackObservationKind.Ended
            or PlaybackObservationKind.Stopped;
        if (!boundary && previous is { State: AudioPlayerState.Playing })
        {
            // StartedUtc is required, so a prepared occurrence that has not played yet earns
            // nothing.
            if (previous.StartedUtc.HasValue && (observation.State == AudioPlayerState.Playing || pausedHandoff))
            {
                var elapsedTicks = timeProvider.GetElapsedTime(previous.Timestamp, observation.Timestamp);
                var positionDeltaTicks = observation.Position - previous.Position;
                // Intervals longer than 2 seconds, going backwards, or with position running more
                // than 250 ms ahead of the clock are discarded.
                if (elapsedTicks >= TimeSpan.Zero && elapsedTicks <= TimeSpan.FromSeconds(2)
                    && positionDeltaTicks >= TimeSpan.Zero && positionDeltaTicks <= elapsedTicks + TimeSpan.FromMilliseconds(250))
                {
                    // Example: elapsed 1.0 s with 0.1 s carried and a position advance of 1.2 s
                    // credits 1.1 s. With nothing carried, an advance of 0.7 s credits 0.7 s and
                    // carries 0.3 s, capped at 0.25 s.
                    var available = elapsedTicks + _unusedElapsed;
                    var consumed = positionDeltaTicks < available ? positionDeltaTicks : available;
                    Listened += consumed;
                    var unused = available - consumed;
                    _unusedElapsed = unused < TimeSpan.FromMilliseconds(250) ? unused : TimeSpan.FromMilliseconds(250);
                }
                else _unusedElapsed = TimeSpan.Zero;
            }
            else _unusedElapsed = TimeSpan.Zero;
        }
        else _unusedElapsed = TimeSpan.Zero;
        // Slack is never carried into a paused or stopped state.
        if (observation.State != AudioPlayerState.Playing) _unusedElapsed = TimeSpan.Zero;
        _previous = observation;
    }
}
