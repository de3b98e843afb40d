/*
 * Keeps one stored play queue. Most operations open their own context, take the newest active
 * session (creating and saving one when none exists) and load that session's items by position.
 * Reorders and removals go through EditAsync, which hands a copy of the ordered list to an edit
 * function, deletes the items the edit dropped, renumbers the rest from 0 and points the session's
 * CurrentPosition at the playing item. Appends number new items after the highest stored position,
 * while insert-next renumbers the whole queue. Status changes and clearing run as direct database
 * updates and deletes without loading items.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playback;

/// <summary>
/// The play queue: one active session whose items keep positions 0, 1, 2 … in play order. The
/// playing item has the status Playing, items already heard Played or Skipped, the rest Unplayed.
/// </summary>
public sealed class QueueService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IShuffleStrategy shuffle) : IQueueService
{
    public async Task<(QueueSession Session, List<QueueItem> Items)> GetActiveQueueAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Even a read can write here, because a missing session is created and saved first.
        var session = await GetOrCreateSessionAsync(db, cancellationToken);
        // The items are untracked and carry their track and its genres, so changing them saves
        // nothing.
        var items = await db.QueueItems.AsNoTracking()
            .Include(i => i.Track).ThenInclude(t => t!.Genres)
            .Where(i => i.QueueSessionId == session.Id)
            .OrderBy(i => i.Position)
            .ToListAsync(cancellationToken);
        return (session, items);
    }

    public Task AddTrackAsync(int trackId, CancellationToken cancellationToken = default) =>
        AddTracksAsync([trackId], cancellationToken);

    public Task AddTracksAsync(IEnumerable<int> trackIds, CancellationToken cancellationToken = default) =>
        AppendAsync(trackIds, null, null, cancellationToken);

    /// <summary>The group name labels the block of playlist tracks added together to the queue.</summary>
    public Task AddPlaylistTracksAsync(int playlistId, string groupName, IEnumerable<int> trackIds, CancellationToken cancellationToken = default) =>
        AppendAsync(trackIds, groupName, playlistId, cancellationToken);

    public Task RemoveItemAsync(int queueItemId, CancellationToken cancellationToken = default) =>
        RemoveItemsAsync([queueItemId], cancellationToken);

    public Task RemoveItemsAsync(IReadOnlyCollection<int> queueItemIds, CancellationToken cancellationToken = default) =>
        EditAsync(items =>
        {
            // Ids that are not in the queue are ignored; EditAsync deletes the rows that are no
            // longer in the list.
            items.RemoveAll(i => queueItemIds.Contains(i.Id));
            return items;
        }, cancellationToken);

    /// <summary>The new position is a queue index; moving an item does not change which item is current.</summary>
    public Task MoveItemAsync(int queueItemId, int newPosition, CancellationToken cancellationToken = default) =>
        EditAsync(items =>
        {
            // An unknown id leaves the order alone, but EditAsync still renumbers and saves.
            var item = items.FirstOrDefault(i => i.Id == queueItemId);
            if (item is null)
                return items;
            items.Remove(item);
            // The clamp runs after the removal, so Count means the end: with 5 items, moving the
            // first to position 10 clamps to 4 and puts it last; a negative position puts it
            // first.
            items.Insert(Math.Clamp(newPosition, 0, items.Count), item);
            return items;
        }, cancellationToken);

    /// <summary>Minus one moves the items up one place and plus one down; an item at that end stays.</summary>
    public Task MoveItemsAsync(IReadOnlyCollection<int> queueItemIds, int direction, CancellationToken cancellationToken = default) =>
        EditAsync(items =>
        {
            var selected = queueItemIds.ToHashSet();
            if (direction < 0)
            {
                // Ascending, each selected item swaps with an unselected item just above it, so a
                // block moves up together: A B C D with B and C selected becomes B A C D, then B C
                // A D.
                for (var i = 1; i < items.Count; i++)
                    if (selected.Contains(items[i].Id) && !selected.Contains(items[i - 1].Id))
                        (items[i - 1], items[i]) = (items[i], items[i - 1]);
            }
            else if (direction > 0)
            {
                // Descending for the same reason: A B C D with B and C selected becomes A B D C,
                // then A D B C. A direction of zero changes nothing.
                for (var i = items.Count - 2; i >= 0; i--)
                    if (selected.Contains(items[i].Id) && !selected.Contains(items[i + 1].Id))
                        (items[i + 1], items[i]) = (items[i], items[i + 1]);
            }
            return items;
        }, cancellationToken);

    /// <summary>Moves the items, in the given order, to just after the playing item (or to the front).</summary>
    public Task MoveItemsNextAsync(IReadOnlyList<int> queueItemIds, CancellationToken cancellationToken = default) =>
        EditAsync(items =>
        {
            // Ids not in the queue drop out, and the playing item is never moved, so the insertion
            // point stays tied to it.
            var moving = queueItemIds.Select(id => items.FirstOrDefault(i => i.Id == id))
                .OfType<QueueItem>().Where(i => i.Status != QueueItemStatus.Playing).ToList();
            foreach (var item in moving)
                items.Remove(item);
            // The index is taken after the removals, so it points just after the playing item in
            // the shortened list, or at the first unplayed item when nothing plays.
            items.InsertRange(InsertionIndex(items), moving);
            return items;
        }, cancellationToken);

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var session = await GetOrCreateSessionAsync(db, cancellationToken);
        // The delete runs in the database at once; the session itself stays active and only its
        // position resets.
        await db.QueueItems.Where(i => i.QueueSessionId == session.Id).ExecuteDeleteAsync(cancellationToken);
        session.CurrentPosition = 0;
        await db.SaveChangesAsync(cancellationToken);
    }

    public Task SetItemStatusAsync(int queueItemId, QueueItemStatus status, CancellationToken cancellationToken = default) =>
        SetItemsStatusAsync([queueItemId], status, cancellationToken);

    public async Task SetItemsStatusAsync(IReadOnlyCollection<int> queueItemIds, QueueItemStatus status, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Matches on item ids alone and runs straight in the database: other Playing items and the
        // session's CurrentPosition are left as they are.
        await db.QueueItems.Where(i => queueItemIds.Contains(i.Id))
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.Status, status), cancellationToken);
    }

    /// <summary>
    /// Makes the given item the playing one; an item that was playing before it counts as played.
    /// The order of the queue stays as it is.
    /// </summary>
    public async Task SetCurrentItemAsync(int queueItemId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var session = await GetOrCreateSessionAsync(db, cancellationToken);
        var items = await db.QueueItems.Where(i => i.QueueSessionId == session.Id).ToListAsync(cancellationToken);
        var current = items.FirstOrDefault(i => i.Id == queueItemId);
        // An id outside the active session does nothing.
        if (current is null)
            return;
        // Every other Playing item becomes Played, even when more than one plays.
        foreach (var item in items.Where(i => i.Status == QueueItemStatus.Playing && i.Id != queueItemId))
            item.Status = QueueItemStatus.Played;
        current.Status = QueueItemStatus.Playing;
        session.CurrentPosition = current.Position;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Finds the item stored at that position in the active session; no item there means no change.
    /// </summary>
    [Obsolete("Use SetCurrentItemAsync instead.")]
    public async Task SetCurrentPositionAsync(int position, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var session = await GetOrCreateSessionAsync(db, cancellationToken);
        var id = await db.QueueItems.Where(i => i.QueueSessionId == session.Id && i.Position == position)
            .Select(i => (int?)i.Id).FirstOrDefaultAsync(cancellationToken);
        if (id is int itemId)
            await SetCurrentItemAsync(itemId, cancellationToken);
    }

    /// <summary>Removes items already marked Played and leaves queued and current items in place.</summary>
    public Task ClearPlayedAsync(CancellationToken cancellationToken = default) =>
        EditAsync(items =>
        {
            // Skipped items stay; the gaps close when EditAsync renumbers.
            items.RemoveAll(i => i.Status == QueueItemStatus.Played);
            return items;
        }, cancellationToken);

    /// <summary>Shuffles only the items not yet played, so the current item and the history keep their order.</summary>
    public Task ShuffleRemainingAsync(CancellationToken cancellationToken = default) =>
        EditAsync(items =>
        {
            // Items before this index keep their order.
            var start = InsertionIndex(items);
            // Only Unplayed items after the start are shuffled. Other items after it keep their
            // order and follow the shuffled block: with U1, S, U2 after the current item, the
            // result is the two shuffled U items, then S.
            var remaining = items.Skip(start).Where(i => i.Status == QueueItemStatus.Unplayed).ToList();
            var order = shuffle.ComputeShuffleOrder(remaining.Select(i => i.Id).ToList());
            // Maps the shuffled ids back to their items; item ids are unique.
            var byId = remaining.ToDictionary(i => i.Id);
            var rest = items.Skip(start).Where(i => i.Status != QueueItemStatus.Unplayed).ToList();
            return items.Take(start).Concat(order.Select(id => byId[id])).Concat(rest).ToList();
        }, cancellationToken);

    public async Task SetRepeatSessionAsync(bool repeat, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var session = await GetOrCreateSessionAsync(db, cancellationToken);
        // Only the flag is stored.
        session.RepeatSession = repeat;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Counts Played items and items still to play; both are zero for an empty queue.</summary>
    public async Task<(int Played, int Remaining)> GetProgressAsync(CancellationToken cancellationToken = default)
    {
        var (_, items) = await GetActiveQueueAsync(cancellationToken);
        // Skipped items count with the played ones, and the playing item with the remaining.
        return (items.Count(i => i.Status is QueueItemStatus.Played or QueueItemStatus.Skipped),
            items.Count(i => i.Status is QueueItemStatus.Unplayed or QueueItemStatus.Playing));
    }

    public Task InsertNextAsync(int trackId, CancellationToken cancellationToken = default) =>
        InsertNextBatchAsync([trackId], cancellationToken);

    /// <summary>Inserts the batch after the current item, keeping the order in which the ids are given.</summary>
    public async Task InsertNextBatchAsync(IEnumerable<int> trackIds, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var session = await GetOrCreateSessionAsync(db, cancellationToken);
        // The items are tracked, so the renumbering below is saved.
        var items = await db.QueueItems.Where(i => i.QueueSessionId == session.Id)
            .OrderBy(i => i.Position).ToListAsync(cancellationToken);
        // The new items are already added to the context, and unknown track ids are dropped.
        var added = await NewItemsAsync(db, session, trackIds, null, null, cancellationToken);
        // With an empty queue the index is 0.
        items.InsertRange(InsertionIndex(items), added);
        // Renumbering all items gives the batch consecutive positions and shifts the later items
        // down.
        Renumber(items);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>The index just after the playing item, or the first unplayed one when nothing plays.</summary>
    private static int InsertionIndex(List<QueueItem> items)
    {
        // For Played, Played, Unplayed, Unplayed with nothing playing the result is 2; when
        // everything was played it is Count, the end.
        var playing = items.FindIndex(i => i.Status == QueueItemStatus.Playing);
        if (playing >= 0)
            return playing + 1;
        var firstUnplayed = items.FindIndex(i => i.Status == QueueItemStatus.Unplayed);
        return firstUnplayed >= 0 ? firstUnplayed : items.Count;
    }

    private async Task AppendAsync(IEnumerable<int> trackIds, string? groupName, int? playlistId, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var session = await GetOrCreateSessionAsync(db, cancellationToken);
        // An empty queue gives null, so -1, and the first new item gets 0; with positions 0 to 4
        // the new items get 5, 6 and so on.
        var next = await db.QueueItems.Where(i => i.QueueSessionId == session.Id)
            .Select(i => (int?)i.Position).MaxAsync(cancellationToken) ?? -1;
        foreach (var item in await NewItemsAsync(db, session, trackIds, groupName, playlistId, cancellationToken))
            item.Position = ++next;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Queue rows for the tracks that exist, in the given order, added to the context.</summary>
    private static async Task<List<QueueItem>> NewItemsAsync(PelvaZoDbContext db, QueueSession session,
        IEnumerable<int> trackIds, string? groupName, int? playlistId, CancellationToken cancellationToken)
    {
        // Listed once because the ids are used in the query and again to keep the given order.
        var ids = trackIds.ToList();
        var durations = await db.Tracks.Where(t => ids.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.DurationMs, cancellationToken);
        var now = DateTime.UtcNow;
        // Each given id gives its own item, duplicates included; the duration is copied from the
        // track when the item is added.
        var added = ids.Where(durations.ContainsKey).Select(id => new QueueItem
        {
            QueueSessionId = session.Id,
            TrackId = id,
            DurationMs = durations[id],
            Status = QueueItemStatus.Unplayed,
            AddedAt = now,
            GroupName = groupName,
            GroupSourcePlaylistId = playlistId,
            PlaylistId = playlistId
        }).ToList();
        // Not saved here; the caller's SaveChanges stores the items together with their positions.
        db.QueueItems.AddRange(added);
        return added;
    }

    /// <summary>Loads the session's items in order, lets the edit reorder or drop them, and saves the new positions.</summary>
    private async Task EditAsync(Func<List<QueueItem>, List<QueueItem>> edit, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var session = await GetOrCreateSessionAsync(db, cancellationToken);
        // The edit gets a copy, so this list can still find the items the edit dropped.
        var items = await db.QueueItems.Where(i => i.QueueSessionId == session.Id)
            .OrderBy(i => i.Position).ToListAsync(cancellationToken);
        var kept = edit(items.ToList());
        db.QueueItems.RemoveRange(items.Except(kept));
        // Positions start again at 0 in the order the edit returned.
        Renumber(kept);
        // The session's position follows the playing item wherever the edit moved it.
        if (kept.FindIndex(i => i.Status == QueueItemStatus.Playing) is var playing and >= 0)
            session.CurrentPosition = playing;
        // Deletions, new positions and the session's position are saved together.
        await db.SaveChangesAsync(cancellationToken);
    }

    private static void Renumber(IEnumerable<QueueItem> ordered)
    {
        var position = 0;
        foreach (var item in ordered)
            item.Position = position++;
    }

    private static async Task<QueueSession> GetOrCreateSessionAsync(PelvaZoDbContext db, CancellationToken cancellationToken)
    {
        // The active session with the highest Id wins; other active sessions are ignored.
        var session = await db.QueueSessions.Where(s => s.IsActive)
            .OrderByDescending(s => s.Id).FirstOrDefaultAsync(cancellationToken);
        if (session is not null)
            return session;
        session = new QueueSession { IsActive = true, CreatedAt = DateTime.UtcNow };
        db.QueueSessions.Add(session);
        // Saved at once so the session has its Id before new items take it as QueueSessionId.
        await db.SaveChangesAsync(cancellationToken);
        return session;
    }
}
