/*
 * Exposes an Observation event and a Sample method that callers invoke to poll.
 */
namespace PelvaZo.Presentation.Services;

public interface IPlaybackObservationSource
{
    event EventHandler<PlaybackObservation>? Observation;
    void Sample();
}
