using System.Net;
using System.Net.Http.Json;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.RemoteServer.Queue;

/// <summary>The queue, session, playback and hub routes of a running pelvazo-remote, called with a device token.</summary>
[Collection(nameof(RemoteServerProcess))]
public sealed class QueueSessionHubTests(RemoteServerProcess server)
{
    private static string Statuses(QueueDto queue) => string.Join(",", queue.Items.Select(item => item.Status));

    private static async Task<QueueDto> QueueAsync(HttpClient http) => (await http.GetFromJsonAsync<QueueDto>("/api/v1/queue"))!;

    [Fact]
    public async Task Queue_routes_fill_reorder_and_empty_the_active_queue()
    {
        using var http = server.Client(server.Token);
        var t = server.TrackIds;
        await http.SendOkAsync("DELETE", "/api/v1/queue");
        await http.SendOkAsync("POST", "/api/v1/queue/tracks", new AddQueueTracksDto([t[0], t[1]]));
        // With nothing played yet, "play next" goes to the front.
        await http.SendOkAsync("POST", "/api/v1/queue/tracks/next", new AddQueueTracksDto([t[3]]));
        await http.SendOkAsync("POST", "/api/v1/queue/playlist", new AddQueuePlaylistDto(server.PlaylistId));
        var queue = await QueueAsync(http);
        Assert.Equal([t[3], t[0], t[1], t[1], t[2], t[3]], queue.Items.Select(item => item.Track!.Id));
        Assert.Equal([null, null, null, "Evening", "Evening", "Evening"], queue.Items.Select(item => item.GroupName));
        Assert.Equal([0, 1, 2, 3, 4, 5], queue.Items.Select(item => item.Position));

        // The chosen item plays; play next lands after it.
        await http.SendOkAsync("PATCH", $"/api/v1/queue/items/{queue.Items[1].Id}", new PatchQueueItemDto(null, null, true));
        await http.SendOkAsync("POST", "/api/v1/queue/tracks/next", new AddQueueTracksDto([t[2]]));
        queue = await QueueAsync(http);
        Assert.Equal((1, "Unplayed,Playing,Unplayed,Unplayed,Unplayed,Unplayed,Unplayed"), (queue.CurrentPosition, Statuses(queue)));
        Assert.Equal(t[2], queue.Items[2].Track!.Id);

        // Moves and removals keep the playing item current wherever it lands.
        var last = queue.Items[^1].Id;
        await http.SendOkAsync("PATCH", $"/api/v1/queue/items/{last}", new PatchQueueItemDto(0, "skipped", null));
        await http.SendOkAsync("DELETE", $"/api/v1/queue/items/{queue.Items[3].Id}");
        queue = await QueueAsync(http);
        Assert.Equal((last, 2, "Skipped,Unplayed,Playing,Unplayed,Unplayed,Unplayed"), (queue.Items[0].Id, queue.CurrentPosition, Statuses(queue)));

        // Shuffle trades places among the unplayed items after the playing one.
        await http.SendOkAsync("PUT", "/api/v1/queue/repeat", new RepeatQueueDto(true));
        await http.SendOkAsync("POST", "/api/v1/queue/shuffle");
        var shuffled = await QueueAsync(http);
        Assert.True(shuffled.RepeatSession);
        Assert.Equal(queue.Items.Take(3).Select(item => item.Id), shuffled.Items.Take(3).Select(item => item.Id));
        Assert.Equal(queue.Items.Skip(3).Select(item => item.Id).Order(), shuffled.Items.Skip(3).Select(item => item.Id).Order());

        // The item at the position plays and the one playing before counts as played.
        await http.SendOkAsync("PUT", "/api/v1/queue/position", new QueuePositionDto(4));
        await http.SendOkAsync("DELETE", "/api/v1/queue/played");
        queue = await QueueAsync(http);
        Assert.Equal((3, "Skipped,Unplayed,Unplayed,Playing,Unplayed"), (queue.CurrentPosition, Statuses(queue)));
        Assert.Equal(shuffled.Items[4].Id, queue.Items[3].Id);

        await http.SendOkAsync("DELETE", "/api/v1/queue");
        Assert.Empty((await QueueAsync(http)).Items);
    }

    [Fact]
    public async Task Session_state_is_saved_with_its_owner_and_read_back_with_the_queue()
    {
        using var http = server.Client(server.Token);
        await http.SendOkAsync("DELETE", "/api/v1/queue");
        await http.SendOkAsync("POST", "/api/v1/queue/tracks", new AddQueueTracksDto([server.TrackIds[2]]));
        var item = (await QueueAsync(http)).Items[0];

        await http.SendOkAsync("PUT", "/api/v1/session/state", new SessionStateUpdateDto(item.Track!.Id, item.Id, 1500, true, true, "all", 0.7));

        var session = (await http.GetFromJsonAsync<SessionSnapshotDto>("/api/v1/session"))!;
        Assert.Equal(new PlaybackCursorDto(item.Track.Id, item.Id, 1500, true, true, "all", 0.7), session.Cursor);
        Assert.Equal("phone", session.Owner!.DeviceName);
        Assert.Equal(item.Id, Assert.Single(session.Queue.Items).Id);
    }

    [Fact]
    public async Task Playback_answers_503_when_the_host_has_no_player()
    {
        using var http = server.Client(server.Token);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.SendAsync("GET", "/api/v1/playback")).Status);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.SendAsync("POST", "/api/v1/playback/commands", new HostPlaybackCommandDto("pause"))).Status);
    }

    [Fact]
    public async Task Queue_and_session_errors_give_their_status_and_problem_type()
    {
        using var http = server.Client(server.Token);
        await http.SendOkAsync("DELETE", "/api/v1/queue");
        var (bad, missing) = ((HttpStatusCode.BadRequest, "bad-request"), (HttpStatusCode.NotFound, "not-found"));
        Assert.Equal(bad, await http.SendAsync("PUT", "/api/v1/queue/position", new QueuePositionDto(0)));
        await http.SendOkAsync("POST", "/api/v1/queue/tracks", new AddQueueTracksDto([server.TrackIds[0]]));
        var item = (await QueueAsync(http)).Items[0].Id;

        Assert.Equal(bad, await http.SendAsync("POST", "/api/v1/queue/tracks", new AddQueueTracksDto([])));
        Assert.Equal(bad, await http.SendAsync("POST", "/api/v1/queue/tracks/next", new AddQueueTracksDto([server.TrackIds[0], 9999])));
        Assert.Equal(bad, await http.SendAsync("POST", "/api/v1/queue/playlist", new AddQueuePlaylistDto(0)));
        Assert.Equal(missing, await http.SendAsync("POST", "/api/v1/queue/playlist", new AddQueuePlaylistDto(9999)));
        Assert.Equal(bad, await http.SendAsync("PATCH", $"/api/v1/queue/items/{item}", new PatchQueueItemDto(0, "loud", null)));
        Assert.Equal(bad, await http.SendAsync("PATCH", $"/api/v1/queue/items/{item}", new PatchQueueItemDto(1, null, null)));
        Assert.Equal(missing, await http.SendAsync("PATCH", "/api/v1/queue/items/9999", new PatchQueueItemDto(null, null, true)));
        Assert.Equal(missing, await http.SendAsync("DELETE", "/api/v1/queue/items/9999"));
        Assert.Equal(bad, await http.SendAsync("PUT", "/api/v1/queue/position", new QueuePositionDto(1)));
        Assert.Equal(bad, await http.SendAsync("PUT", "/api/v1/session/state", new SessionStateUpdateDto(server.TrackIds[1], item, 0, false, false, "off", 1)));
        Assert.Equal(bad, await http.SendAsync("PUT", "/api/v1/session/state", new SessionStateUpdateDto(null, null, 0, false, false, "twice", 1)));
        Assert.Equal(bad, await http.SendAsync("PUT", "/api/v1/session/state", new SessionStateUpdateDto(null, null, 0, false, false, "off", 3)));
        // The refused calls left the queue as it was.
        Assert.Equal([item], (await QueueAsync(http)).Items.Select(i => i.Id));
        using var anonymous = server.Client(null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.SendAsync("GET", "/api/v1/queue")).Status);
    }

    [Fact]
    public async Task Hub_clients_hear_server_changes_and_what_admin_commands_did_in_their_own_process()
    {
        var (phoneId, phone) = await server.AddDeviceAsync("hub-phone");
        var (_, tablet) = await server.AddDeviceAsync("hub-tablet");
        await using var phoneHub = await server.ListenAsync(phone);
        await using var tabletHub = await server.ListenAsync(tablet);
        using var http = server.Client(phone);

        await http.SendOkAsync("DELETE", "/api/v1/queue");
        Assert.Equal("queue", (await tabletHub.NextAsync<SessionChangedDto>()).ChangeKind);
        await http.SendOkAsync("PUT", "/api/v1/session/state", new SessionStateUpdateDto(null, null, 0, true, false, "off", 0.5));
        Assert.Equal("state", (await tabletHub.NextAsync<SessionChangedDto>(e => e.ChangeKind == "state")).ChangeKind);
        Assert.Equal(("hub-phone", phoneId), (await tabletHub.NextAsync<PlaybackMovedDto>()) is var moved ? (moved.OwnerDeviceName, moved.OwnerDeviceId) : default);

        var regenerated = (await server.CommandAsync("--regenerate-cert")).Split('\n', StringSplitOptions.TrimEntries)[1];
        Assert.Equal(regenerated, (await tabletHub.NextAsync<PairingRotatedDto>()).NewFingerprint);

        await server.CommandAsync("--revoke-device", phoneId);
        Assert.Equal("revoked", (await phoneHub.NextAsync<RevokedDto>()).Reason);
        Assert.True(phoneHub.Session.IsRevoked);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync("GET", "/api/v1/queue")).Status);

        // The other device stays connected, now pinned to the new certificate.
        using var tabletHttp = server.Client(tablet);
        await tabletHttp.SendOkAsync("DELETE", "/api/v1/queue/played");
        Assert.Equal("queue", (await tabletHub.NextAsync<SessionChangedDto>()).ChangeKind);
    }
}
