namespace PelvaZo.Domain.Interfaces;

// Carries a track's new rating. Rating is null when the rating was cleared.
public sealed class TrackRatingChangedEventArgs : EventArgs
{
    /// <summary>
    /// Rating is passed through as given; null means the rating was cleared.
    /// </summary>
    public TrackRatingChangedEventArgs(int trackId, int? rating)
    {
        TrackId = trackId;
        Rating  = rating;
    }

    public int  TrackId { get; }
    public int? Rating  { get; }
}

// Carries a track's new favorite state.
public sealed class TrackFavoriteChangedEventArgs : EventArgs
{
    public TrackFavoriteChangedEventArgs(int trackId, bool isFavorite)
    {
        TrackId    = trackId;
        IsFavorite = isFavorite;
    }

    public int  TrackId    { get; }
    public bool IsFavorite { get; }
}

// Carries the ids of tracks removed from the library.
public sealed class TracksRemovedEventArgs : EventArgs
{
    /// <summary>
    /// DeletedFromDisk separates files deleted from disk from tracks only removed from the library.
    /// </summary>
    public TracksRemovedEventArgs(IReadOnlyList<int> trackIds, bool deletedFromDisk)
    {
        // The list is kept by reference, so any later change the caller makes to it shows through
        // TrackIds.
        TrackIds       = trackIds;
        DeletedFromDisk = deletedFromDisk;
    }

    public IReadOnlyList<int> TrackIds       { get; }
    public bool               DeletedFromDisk { get; }
}
