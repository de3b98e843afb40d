using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.Playback;

/// <summary>
/// The play queue kept in the database: one active queue session whose items are ordered by
/// Position from 0. The current item is the one marked Playing; every change renumbers the items
/// and moves the session's CurrentPosition along with the current item.
/// </summary>
public sealed class QueueService(IDbContextFactory<PelvaZoDbContext> contextFactory, IShuffleStrategy shuffle) : IQueueService
{
    public async Task<(QueueSession Session, List<QueueItem> Items)> GetActiveQueueAsync(CancellationToken cancellationToken = default)
    {
        await using PelvaZoDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        QueueSession session = await GetOrCreateSessionAsync(db, cancellationToken);
        List<QueueItem> items = await db.QueueItems.AsNoTracking().Include(item => item.Track)
            .Where(item => item.QueueSessionId == session.Id)
            .OrderBy(item => item.Position).ThenBy(item => item.Id)
            .ToListAsync(cancellationToken);
        return (session, items);
    }

    public Task AddTrackAsync(int trackId, CancellationToken cancellationToken = default)
        => AddTracksAsync([trackId], cancellationToken);

    public Task AddTracksAsync(IEnumerable<int> trackIds, CancellationToken cancellationToken = default)
        => InsertAsync(trackIds, false, null, null, cancellationToken);

    public Task AddPlaylistTracksAsync(int playlistId, string groupName, IEnumerable<int> trackIds, CancellationToken cancellationToken = default)
        => InsertAsync(trackIds, false, playlistId, groupName, cancellationToken);

    public Task InsertNextAsync(int trackId, CancellationToken cancellationToken = default)
        => InsertNextBatchAsync([trackId], cancellationToken);

    public Task InsertNextBatchAsync(IEnumerable<int> trackIds, CancellationToken cancellationToken = default)
        => InsertAsync(trackIds, true, null, null, cancellationToken);

    public Task RemoveItemAsync(int queueItemId, CancellationToken cancellationToken = default)
        => RemoveItemsAsync([queueItemId], cancellationToken);

    public Task RemoveItemsAsync(IReadOnlyCollection<int> queueItemIds, CancellationToken cancellationToken = default)
        => ChangeAsync((db, _, items) => Remove(db, items, item => queueItemIds.Contains(item.Id)), cancellationToken);

    public Task ClearAsync(CancellationToken cancellationToken = default)
        => ChangeAsync((db, _, items) => Remove(db, items, _ => true), cancellationToken);

    public Task ClearPlayedAsync(CancellationToken cancellationToken = default)
        => ChangeAsync((db, _, items) => Remove(db, items, item => item.Status is QueueItemStatus.Played or QueueItemStatus.Skipped), cancellationToken);

    public Task MoveItemAsync(int queueItemId, int newPosition, CancellationToken cancellationToken = default)
        => ChangeAsync((_, _, items) =>
        {
            if (items.Find(item => item.Id == queueItemId) is not { } moved) return;
            items.Remove(moved);
            items.Insert(Math.Clamp(newPosition, 0, items.Count), moved);
        }, cancellationToken);

    public Task MoveItemsAsync(IReadOnlyCollection<int> queueItemIds, int direction, CancellationToken cancellationToken = default)
        => ChangeAsync((_, _, items) =>
        {
            // Each selected item swaps with an unselected neighbour, so a selected block moves as
            // one and a block already at the edge stays.
            bool Selected(int index) => queueItemIds.Contains(items[index].Id);
            if (direction < 0)
            {
                for (var i = 1; i < items.Count; i++)
                    if (Selected(i) && !Selected(i - 1)) (items[i - 1], items[i]) = (items[i], items[i - 1]);
            }
            else
            {
                for (var i = items.Count - 2; i >= 0; i--)
                    if (Selected(i) && !Selected(i + 1)) (items[i + 1], items[i]) = (items[i], items[i + 1]);
            }
        }, cancellationToken);

    public Task MoveItemsNextAsync(IReadOnlyList<int> queueItemIds, CancellationToken cancellationToken = default)
        => ChangeAsync((_, _, items) =>
        {
            List<QueueItem> moved = queueItemIds.Distinct()
                .Select(id => items.Find(item => item.Id == id)).OfType<QueueItem>().ToList();
            items.RemoveAll(moved.Contains);
            items.InsertRange(NextIndex(items), moved);
        }, cancellationToken);

    public Task SetItemStatusAsync(int queueItemId, QueueItemStatus status, CancellationToken cancellationToken = default)
        => SetItemsStatusAsync([queueItemId], status, cancellationToken);

    public Task SetItemsStatusAsync(IReadOnlyCollection<int> queueItemIds, QueueItemStatus status, CancellationToken cancellationToken = default)
        => ChangeAsync((_, _, items) => items.Where(item => queueItemIds.Contains(item.Id)).ToList().ForEach(item => item.Status = status),
            cancellationToken);

    public Task SetCurrentItemAsync(int queueItemId, CancellationToken cancellationToken = default)
        => ChangeAsync((_, _, items) => MarkCurrent(items, items.FindIndex(item => item.Id == queueItemId)), cancellationToken);

    [Obsolete("Use SetCurrentItemAsync instead.")]
    public Task SetCurrentPositionAsync(int position, CancellationToken cancellationToken = default)
        => ChangeAsync((_, _, items) => MarkCurrent(items, position), cancellationToken);

    public Task ShuffleRemainingAsync(CancellationToken cancellationToken = default)
        => ChangeAsync((_, _, items) =>
        {
            // The unplayed items trade places among the slots they hold; every other item stays.
            List<int> slots = Enumerable.Range(0, items.Count).Where(i => items[i].Status == QueueItemStatus.Unplayed).ToList();
            Dictionary<int, QueueItem> byId = slots.Select(i => items[i]).ToDictionary(item => item.Id);
            IReadOnlyList<int> order = shuffle.ComputeShuffleOrder(byId.Keys.ToList());
            for (var i = 0; i < slots.Count; i++) items[slots[i]] = byId[order[i]];
        }, cancellationToken);

    public Task SetRepeatSessionAsync(bool repeat, CancellationToken cancellationToken = default)
        => ChangeAsync((_, session, _) => session.RepeatSession = repeat, cancellationToken);

    public async Task<(int Played, int Remaining)> GetProgressAsync(CancellationToken cancellationToken = default)
    {
        var (_, items) = await GetActiveQueueAsync(cancellationToken);
        var played = items.Count(item => item.Status is QueueItemStatus.Played or QueueItemStatus.Skipped);
        return (played, items.Count - played);
    }

    private async Task InsertAsync(IEnumerable<int> trackIds, bool next, int? playlistId, string? groupName, CancellationToken cancellationToken)
    {
        List<int> ids = trackIds.ToList();
        await using PelvaZoDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        Dictionary<int, int?> durations = await db.Tracks.Where(track => ids.Contains(track.Id))
            .ToDictionaryAsync(track => track.Id, track => track.DurationMs, cancellationToken);
        var (session, items) = await LoadAsync(db, cancellationToken);
        // Ids that name no track are passed over; the rest keep the order they were given in.
        List<QueueItem> added = ids.Where(durations.ContainsKey).Select(id => new QueueItem
        {
            QueueSessionId = session.Id,
            TrackId = id,
            DurationMs = durations[id],
            GroupName = groupName,
            GroupSourcePlaylistId = playlistId,
            Status = QueueItemStatus.Unplayed,
            AddedAt = DateTime.UtcNow,
        }).ToList();
        db.QueueItems.AddRange(added);
        items.InsertRange(next ? NextIndex(items) : items.Count, added);
        await SaveAsync(db, session, items, cancellationToken);
    }

    private async Task ChangeAsync(Action<PelvaZoDbContext, QueueSession, List<QueueItem>> change, CancellationToken cancellationToken)
    {
        await using PelvaZoDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var (session, items) = await LoadAsync(db, cancellationToken);
        change(db, session, items);
        await SaveAsync(db, session, items, cancellationToken);
    }

    private static async Task<(QueueSession Session, List<QueueItem> Items)> LoadAsync(PelvaZoDbContext db, CancellationToken cancellationToken)
    {
        QueueSession session = await GetOrCreateSessionAsync(db, cancellationToken);
        List<QueueItem> items = await db.QueueItems.Where(item => item.QueueSessionId == session.Id)
            .OrderBy(item => item.Position).ThenBy(item => item.Id)
            .ToListAsync(cancellationToken);
        return (session, items);
    }

    private static async Task<QueueSession> GetOrCreateSessionAsync(PelvaZoDbContext db, CancellationToken cancellationToken)
    {
        QueueSession? session = await db.QueueSessions.Where(item => item.IsActive)
            .OrderByDescending(item => item.Id).FirstOrDefaultAsync(cancellationToken);
        if (session is not null) return session;
        session = new QueueSession { IsActive = true, CreatedAt = DateTime.UtcNow };
        db.QueueSessions.Add(session);
        await db.SaveChangesAsync(cancellationToken);
        return session;
    }

    /// <summary>Numbers the items in list order and points CurrentPosition at the Playing item.</summary>
    private static async Task SaveAsync(PelvaZoDbContext db, QueueSession session, List<QueueItem> items, CancellationToken cancellationToken)
    {
        for (var i = 0; i < items.Count; i++) items[i].Position = i;
        var current = items.FindIndex(item => item.Status == QueueItemStatus.Playing);
        session.CurrentPosition = current >= 0 ? current : Math.Clamp(session.CurrentPosition, 0, Math.Max(items.Count - 1, 0));
        await db.SaveChangesAsync(cancellationToken);
    }

    private static void Remove(PelvaZoDbContext db, List<QueueItem> items, Predicate<QueueItem> match)
    {
        db.QueueItems.RemoveRange(items.FindAll(match));
        items.RemoveAll(match);
    }

    /// <summary>
    /// The item at <paramref name="index"/> becomes Playing; any other Playing item and the unplayed
    /// items before it become Played. An index outside the queue changes nothing.
    /// </summary>
    private static void MarkCurrent(List<QueueItem> items, int index)
    {
        if (index < 0 || index >= items.Count) return;
        for (var i = 0; i < items.Count; i++)
        {
            if (i == index) items[i].Status = QueueItemStatus.Playing;
            else if (items[i].Status == QueueItemStatus.Playing || (i < index && items[i].Status == QueueItemStatus.Unplayed))
                items[i].Status = QueueItemStatus.Played;
        }
    }

    /// <summary>The place after the Playing item, else after the last played or skipped item, else the front.</summary>
    private static int NextIndex(List<QueueItem> items)
    {
        var current = items.FindIndex(item => item.Status == QueueItemStatus.Playing);
        return (current >= 0 ? current : items.FindLastIndex(item => item.Status is QueueItemStatus.Played or QueueItemStatus.Skipped)) + 1;
    }
}
