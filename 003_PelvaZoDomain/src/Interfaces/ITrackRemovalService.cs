namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Removes tracks from the library and optionally from disk.
/// </summary>
public interface ITrackRemovalService
{
    /// <summary>
    /// Raised after removal; files on disk are deleted only when deleteFromDisk is true.
    /// </summary>
    event EventHandler<TracksRemovedEventArgs>? TracksRemoved;
    Task RemoveTracksAsync(IEnumerable<int> trackIds, bool deleteFromDisk, CancellationToken cancellationToken = default);
}
