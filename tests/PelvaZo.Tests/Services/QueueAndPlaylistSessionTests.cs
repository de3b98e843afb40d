/*
 * Runs the queue and playlist-session services against a migrated database that ServicesHost
 * builds for each test. The first test reorders queue items and reads the result as indexes into
 * the starting order. The second fills a four-track playlist and walks a shuffled session with
 * repeat off until no next track comes back. It then checks what repeat all and repeat one return.
 */
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Playback;

namespace PelvaZo.Tests.Services;

/// <summary>The queue moves the desktop makes and the playlist session's shuffle rules, over a migrated database.</summary>
public sealed class QueueAndPlaylistSessionTests
{
    /// <summary>
    /// Each call builds a separate host with its own database, adding only the two services under
    /// test to the base registrations.
    /// </summary>
    private static Task<ServicesHost> HostAsync() => ServicesHost.CreateAsync(services => services
        .AddSingleton<IQueueService, QueueService>().AddSingleton<IPlaylistSessionService, PlaylistSessionService>());

    [Fact]
    public async Task Selected_items_move_as_a_block_and_play_next_after_the_current_item()
    {
        await using var host = await HostAsync();
        var queue = host.Get<IQueueService>();
        var tracks = new List<int>();
        for (var i = 0; i < 5; i++) tracks.Add((await host.AddTrackAsync("Band", $"Song {i}")).Id);
        await queue.AddTracksAsync(tracks);
        // These are queue item ids in their starting order, so Order reports the live queue as
        // indexes into this list and an untouched queue reads 0, 1, 2, 3, 4.
        var ids = (await queue.GetActiveQueueAsync()).Items.Select(item => item.Id).ToList();
        async Task<List<int>> Order() => (await queue.GetActiveQueueAsync()).Items.Select(item => ids.IndexOf(item.Id)).ToList();

        // Moving items 0, 2 and 3 up one place: 0 is already first and stays, while 2 and 3 each
        // step past 1, giving 0, 2, 3, 1, 4.
        await queue.MoveItemsAsync([ids[0], ids[2], ids[3]], -1);
        Assert.Equal([0, 2, 3, 1, 4], await Order());
        // A block already at the edge stays.
        await queue.MoveItemsAsync([ids[1], ids[4]], 1);
        Assert.Equal([0, 2, 3, 1, 4], await Order());

        await queue.SetCurrentItemAsync(ids[2]);
        await queue.MoveItemsNextAsync([ids[1], ids[4]]);
        // Item 2 is current at position 1, so items 1 and 4 are placed right behind it and item 3
        // is pushed to the end.
        Assert.Equal([0, 2, 1, 4, 3], await Order());
    }

    [Fact]
    public async Task Shuffle_plays_each_track_once_then_stops_or_starts_a_fresh_round()
    {
        await using var host = await HostAsync();
        var sessions = host.Get<IPlaylistSessionService>();
        var playlist = new Playlist { Name = "Mix", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        var tracks = new List<int>();
        for (var i = 0; i < 4; i++) tracks.Add((await host.AddTrackAsync("Band", $"Song {i}")).Id);
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            db.Playlists.Add(playlist);
            // The playlist is saved first so that its generated Id exists for the PlaylistTrack
            // rows below.
            await db.SaveChangesAsync();
            db.PlaylistTracks.AddRange(tracks.Select((id, i) => new PlaylistTrack { PlaylistId = playlist.Id, TrackId = id, Position = i, AddedAt = DateTime.UtcNow }));
            await db.SaveChangesAsync();
        }

        var session = await sessions.ResetSessionAsync(playlist.Id, shuffle: true);
        var current = tracks[0];
        var heard = new List<int> { current };
        await sessions.RecordTrackPlayedAsync(session.Id, current);
        while (await sessions.GetNextTrackIdAsync(playlist.Id, current, true, RepeatMode.Off) is { } next)
        {
            // The answer holds until the played history changes.
            Assert.Equal(next, await sessions.GetNextTrackIdAsync(playlist.Id, current, true, RepeatMode.Off));
            await sessions.RecordTrackPlayedAsync(session.Id, next);
            // Recording the same track twice must not change the round, because the counts below
            // still expect each of the four tracks exactly once.
            await sessions.RecordTrackPlayedAsync(session.Id, next);
            heard.Add(current = next);
        }

        Assert.Equal(4, heard.Distinct().Count());
        Assert.Equal(4, heard.Count);
        Assert.True(await sessions.IsTrackPlayedInSessionAsync(session.Id, current));
        // Repeat all clears the history and goes on; repeat one stays on the track.
        Assert.NotNull(await sessions.GetNextTrackIdAsync(playlist.Id, current, true, RepeatMode.All));
        Assert.False(await sessions.IsTrackPlayedInSessionAsync(session.Id, current));
        Assert.Equal(current, await sessions.GetNextTrackIdAsync(playlist.Id, current, false, RepeatMode.One));
    }
}
