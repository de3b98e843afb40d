/*
 * Kinds of playback observation, from pending through sampling and seeking to ended or stopped.
 */
namespace PelvaZo.Presentation.Services;

public enum PlaybackObservationKind
{
    Pending,
    Prepared,
    Started,
    Sample,
    Paused,
    Resumed,
    Seeked,
    Ended,
    Stopped,
}
