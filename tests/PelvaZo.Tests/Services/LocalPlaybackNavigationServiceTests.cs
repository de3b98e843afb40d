/*
 * Tests the next-track lookahead of local playback. Each test starts from three queued tracks with
 * the first one current. A peek returns a candidate carrying a lease. Commit applies it only when
 * the lease was consumed and no navigation mutation happened since the peek, and it reports
 * AlreadyApplied on a repeat commit. Queue item statuses are read back in position order to show
 * the effect of each commit. The library-order test instead passes an explicit entry list and
 * varies the repeat mode.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Playback;

namespace PelvaZo.Tests.Services;

/// <summary>The next-track lookahead of local playback over the play queue and the library order.</summary>
public sealed class LocalPlaybackNavigationServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test on a new instance, so no test sees
    /// another's queue.
    /// </summary>
    private ServicesHost _host = null!;
    private QueueSession _session = null!;
    private List<QueueItem> _items = [];

    private ILocalPlaybackNavigationService Navigation => _host.Get<ILocalPlaybackNavigationService>();
    private IQueueService Queue => _host.Get<IQueueService>();

    public async Task InitializeAsync()
    {
        // Queues One, Two and Three by library track id, then makes item 0 current.
        _host = await ServicesHost.CreateAsync(s => s.AddLocalPlaybackNavigation().AddSingleton<IQueueService, QueueService>());
        foreach (var title in new[] { "One", "Two", "Three" })
            await Queue.AddTrackAsync((await _host.AddTrackAsync("Ana", title)).Id);
        (_session, _items) = await Queue.GetActiveQueueAsync();
        await Queue.SetCurrentItemAsync(_items[0].Id);
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>
    /// The occurrence key "queue:{session}:{item}" names the item at index as the one playing. The
    /// library order is empty and repeat is off, so only the queue decides what comes next.
    /// </summary>
    private Task<PlaybackNavigationCandidate?> PeekAfterAsync(int index) => Navigation.PeekNextAsync(new(PlaybackNavigationKind.Queue,
        Guid.Empty, Guid.Empty, $"queue:{_session.Id}:{_items[index].Id}", null, [], false, RepeatMode.Off));

    private async Task<NavigationCommitResult> CommitAsync(PlaybackNavigationCandidate candidate)
    {
        // The lease is consumed before committing, because a commit with an unconsumed lease
        // returns ReconcileRequired.
        Assert.True(candidate.Lease.TryConsume());
        return await Navigation.CommitAsync(candidate);
    }

    private async Task<QueueItemStatus[]> StatusesAsync()
    {
        await using var db = await _host.Db.CreateDbContextAsync();
        return await db.QueueItems.OrderBy(i => i.Position).Select(i => i.Status).ToArrayAsync();
    }

    [Fact]
    public async Task Next_moves_through_the_queue_and_a_repeating_queue_wraps_to_its_start()
    {
        var second = (await PeekAfterAsync(0))!;
        // Peeking after item 0 gives item 1's track, and committing it applies the move.
        Assert.Equal((_items[1].TrackId, NavigationCommitResult.Applied), (second.Next.Track.TrackId, await CommitAsync(second)));
        // Committing the same candidate again changes nothing and reports AlreadyApplied.
        Assert.Equal(NavigationCommitResult.AlreadyApplied, await Navigation.CommitAsync(second));
        Assert.Equal([QueueItemStatus.Played, QueueItemStatus.Playing, QueueItemStatus.Unplayed], await StatusesAsync());
        Assert.Equal(NavigationCommitResult.Applied, await CommitAsync((await PeekAfterAsync(1))!));

        // After the last item with repeat off there is no next track. Turning on repeat for the
        // session makes the same peek wrap to item 0 and set WrapsSession.
        Assert.Null(await PeekAfterAsync(2));
        await Queue.SetRepeatSessionAsync(true);
        var wrap = (await PeekAfterAsync(2))!;

        Assert.Equal((_items[0].TrackId, true), (wrap.Next.Track.TrackId, wrap.WrapsSession));
        Assert.Equal(NavigationCommitResult.Applied, await CommitAsync(wrap));
        // The wrap resets the items: the first plays again and the rest return to Unplayed.
        Assert.Equal([QueueItemStatus.Playing, QueueItemStatus.Unplayed, QueueItemStatus.Unplayed], await StatusesAsync());
    }

    [Fact]
    public async Task A_lookahead_commits_only_with_its_lease_taken_and_no_change_since()
    {
        var unclaimed = (await PeekAfterAsync(0))!;
        Assert.Equal(NavigationCommitResult.ReconcileRequired, await Navigation.CommitAsync(unclaimed));

        var stale = (await PeekAfterAsync(0))!;
        Assert.True(stale.Lease.TryConsume());
        // Opening and disposing a mutation scope counts as a change after the peek, so the
        // consumed lease no longer commits.
        _host.Get<IPlaybackNavigationRevision>().BeginMutation().Dispose();

        Assert.Equal(NavigationCommitResult.ReconcileRequired, await Navigation.CommitAsync(stale));
        // The rejected commit leaves the statuses as InitializeAsync set them.
        Assert.Equal([QueueItemStatus.Playing, QueueItemStatus.Unplayed, QueueItemStatus.Unplayed], await StatusesAsync());
    }

    [Fact]
    public async Task Library_order_repeats_the_current_track_on_repeat_one_and_wraps_on_repeat_all()
    {
        // Library entries use keys "library:{trackId}", and their positions are taken from the
        // queue items.
        PlaybackNavigationEntry[] order = [.. _items.Select(i => new PlaybackNavigationEntry($"library:{i.TrackId}",
            new PlaybackTrackDescriptor(i.TrackId!.Value, i.Track!.FilePath, "mp3", null, TimeSpan.Zero, i.Track.Title), i.Position))];
        // The current entry is always the last one, order[2], so the repeat mode alone decides the
        // outcome.
        Task<PlaybackNavigationCandidate?> PeekAsync(RepeatMode mode) => Navigation.PeekNextAsync(new(PlaybackNavigationKind.Library,
            Guid.Empty, Guid.Empty, order[2].OccurrenceKey, null, order, false, mode));

        // Off gives nothing after the end, One repeats order[2], and All wraps to order[0].
        Assert.Null(await PeekAsync(RepeatMode.Off));
        Assert.Equal(order[2].OccurrenceKey, (await PeekAsync(RepeatMode.One))!.Next.OccurrenceKey);
        Assert.Equal(order[0].OccurrenceKey, (await PeekAsync(RepeatMode.All))!.Next.OccurrenceKey);
    }
}
