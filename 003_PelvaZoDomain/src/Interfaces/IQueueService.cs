using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Runtime playback queue orchestration.
/// </summary>
public interface IQueueService
{
    /// <summary>
    /// Returns the active session together with its items, so callers read both from one snapshot.
    /// </summary>
    Task<(QueueSession Session, List<QueueItem> Items)> GetActiveQueueAsync(CancellationToken cancellationToken = default);
    Task AddTrackAsync(int trackId, CancellationToken cancellationToken = default);
    Task AddTracksAsync(IEnumerable<int> trackIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// The group name labels the block of playlist tracks added together to the queue.
    /// </summary>
    Task AddPlaylistTracksAsync(int playlistId, string groupName, IEnumerable<int> trackIds, CancellationToken cancellationToken = default);
    Task RemoveItemAsync(int queueItemId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The new position is a queue index; moving an item does not change which item is current.
    /// </summary>
    Task MoveItemAsync(int queueItemId, int newPosition, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
    Task SetItemStatusAsync(int queueItemId, QueueItemStatus status, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark exactly the given queue item as the current playback item.
    /// All other items that are queued/current/played are normalized to Played.
    /// This ensures Move Up/Down and index changes do NOT change which track is current.
    /// </summary>
    Task SetCurrentItemAsync(int queueItemId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes items already marked Played and leaves queued and current items in place.
    /// </summary>
    Task ClearPlayedAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Shuffles only the items not yet played, so the current item and the history keep their
    /// order.
    /// </summary>
    Task ShuffleRemainingAsync(CancellationToken cancellationToken = default);
    Task SetRepeatSessionAsync(bool repeat, CancellationToken cancellationToken = default);
    /// <summary>
    /// Counts Played items and items still to play; both are zero for an empty queue.
    /// </summary>
    Task<(int Played, int Remaining)> GetProgressAsync(CancellationToken cancellationToken = default);

    // QSV: basket quick actions
    Task InsertNextAsync(int trackId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Inserts the batch after the current item, keeping the order in which the ids are given.
    /// </summary>
    Task InsertNextBatchAsync(IEnumerable<int> trackIds, CancellationToken cancellationToken = default);
    Task RemoveItemsAsync(IReadOnlyCollection<int> queueItemIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Direction is a step of one place: minus one moves the items up and plus one moves them down.
    /// </summary>
    Task MoveItemsAsync(IReadOnlyCollection<int> queueItemIds, int direction, CancellationToken cancellationToken = default); // -1 = up, +1 = down
    /// <summary>
    /// Moves the listed items to play next, in the order of the list, which is why an ordered list
    /// is required here.
    /// </summary>
    Task MoveItemsNextAsync(IReadOnlyList<int> queueItemIds, CancellationToken cancellationToken = default);
    Task SetItemsStatusAsync(IReadOnlyCollection<int> queueItemIds, QueueItemStatus status, CancellationToken cancellationToken = default);

    /// <summary>
    /// Kept only for older callers; a position can point at a different item after a move, so the
    /// item id form is preferred.
    /// </summary>
    [Obsolete("Use SetCurrentItemAsync instead.")]
    Task SetCurrentPositionAsync(int position, CancellationToken cancellationToken = default);
}
