/*
 * Exposes a TrackChanged event whose argument is an int id.
 */
namespace PelvaZo.Presentation.Services;

public interface ITrackChangeSource
{
    event EventHandler<int> TrackChanged;
}
