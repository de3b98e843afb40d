/*
 * Contract for setting a track's nullable rating and announcing rating changes.
 */
namespace PelvaZo.Domain.Interfaces;

public interface ITrackRatingService
{
    event EventHandler<TrackRatingChangedEventArgs>? RatingChanged;
    Task SetRatingAsync(int trackId, int? rating, CancellationToken cancellationToken = default);
}
