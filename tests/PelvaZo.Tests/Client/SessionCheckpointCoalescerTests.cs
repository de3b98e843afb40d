/*
 * Tests how client-side playback state is throttled and translated. SessionCheckpointCoalescer
 * runs on a fake clock to show that each five-second window sends only the last update submitted,
 * with the window timed from the previous flush, and that disposal sends whatever is still
 * pending. RemotePlaybackStateService is checked to send a track change at once as a PUT to the
 * session-state route, to hold back a change of position only, and to load a server snapshot as a
 * paused state.
 */
using System.Net;
using Microsoft.Extensions.Time.Testing;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.Client;

public class SessionCheckpointCoalescerTests
{
    private static SessionStateUpdateDto At(int positionMs) => new(1, null, positionMs, false, false, "off", 0.5);

    [Fact]
    public async Task Sends_only_the_latest_update_once_per_interval_and_the_last_one_on_dispose()
    {
        var time = new FakeTimeProvider();
        var sent = new List<int>();
        // The sender records only positions, which is enough to tell which update went out.
        var coalescer = new SessionCheckpointCoalescer((dto, _) => { sent.Add(dto.PositionMs); return Task.CompletedTask; }, TimeSpan.FromSeconds(5), time);

        coalescer.Submit(At(1000));
        coalescer.Submit(At(2000));
        // Four seconds is short of the interval, so nothing has gone out; the fifth second flushes
        // only 2000, which replaced 1000.
        time.Advance(TimeSpan.FromSeconds(4));
        Assert.Empty(sent);
        time.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal([2000], sent);

        // The next window counts from the last flush, not from the submit.
        time.Advance(TimeSpan.FromSeconds(2));
        coalescer.Submit(At(3000));
        time.Advance(TimeSpan.FromSeconds(2));
        Assert.Equal([2000], sent);
        // The clock now reads 10 s, five after the flush at 5 s, so 3000 goes out only now.
        time.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal([2000, 3000], sent);

        coalescer.Submit(At(4000));
        // Disposal flushes the pending 4000 without the clock moving.
        await coalescer.DisposeAsync();
        Assert.Equal([2000, 3000, 4000], sent);
    }

    [Fact]
    public async Task Playback_state_puts_a_track_change_at_once_but_holds_a_position_change()
    {
        var handler = new RecordingHandler(_ => new HttpResponseMessage(HttpStatusCode.NoContent));
        var time = new FakeTimeProvider();
        await using var service = new RemotePlaybackStateService(handler.Client(), TimeSpan.FromSeconds(5), time);
        PlaybackState State(int trackId, int positionMs) => new() { CurrentTrackId = trackId, CurrentPositionMs = positionMs, RepeatMode = "off", Volume = 0.5 };

        await service.SaveStateAsync(State(1, 0));
        await service.SaveStateAsync(State(1, 1000));
        // The first save goes out at once; the second only moves the position on the same track,
        // so it is held.
        Assert.Single(handler.Requests);
        await service.SaveStateAsync(State(2, 0));

        Assert.Equal(2, handler.Requests.Count);
        Assert.All(handler.Requests, request => Assert.Equal((HttpMethod.Put, RemoteRoutes.SessionState), (request.Method, request.PathAndQuery)));
        // The body uses camelCase names, and the second request carries the new track.
        Assert.Contains("\"currentTrackId\":2", handler.Requests[1].Body);
    }

    [Fact]
    public async Task Loaded_state_starts_paused_whatever_the_server_holds()
    {
        // Whatever flags the snapshot's cursor carries, the loaded state must be paused, while
        // track, position and repeat mode come through unchanged.
        var snapshot = new SessionSnapshotDto(new PlaybackCursorDto(5, null, 42_000, false, true, "all", 0.8), null, null, new QueueDto(0, false, []));
        var handler = new RecordingHandler(_ => RecordingHandler.Json(snapshot));
        await using var service = new RemotePlaybackStateService(handler.Client());

        var state = await service.LoadStateAsync();

        Assert.True(state!.IsPaused);
        Assert.Equal((5, 42_000, "all"), (state.CurrentTrackId, state.CurrentPositionMs, state.RepeatMode));
    }
}
