/*
 * Validates a half-star rating, stores it on the track and then raises RatingChanged. Nothing is
 * raised for an unknown track.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Services.Library;

/// <summary>Stores a track's rating (half stars 1–10, null to clear) and tells listeners.</summary>
public sealed class TrackRatingService(IDbContextFactory<PelvaZoDbContext> contextFactory) : ITrackRatingService
{
    public event EventHandler<TrackRatingChangedEventArgs>? RatingChanged;

    public async Task SetRatingAsync(int trackId, int? rating, CancellationToken cancellationToken = default)
    {
        // A null rating passes this pattern and clears the rating. A value of 0 or 11 throws
        // before any database access.
        if (rating is < 1 or > 10)
            throw new ArgumentOutOfRangeException(nameof(rating), rating, "A rating is 1 to 10 half stars, or null.");

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var track = await db.Tracks.FirstOrDefaultAsync(t => t.Id == trackId, cancellationToken);
        // An unknown track returns silently, without saving and without an event.
        if (track is null)
            return;
        track.UserRating = rating;
        await db.SaveChangesAsync(cancellationToken);
        RatingChanged?.Invoke(this, new TrackRatingChangedEventArgs(trackId, rating));
    }
}
