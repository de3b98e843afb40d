/*
 * Runs the queue, session, playback and hub routes against the shared LibraryServer fixture.
 * InitializeAsync mints a token for each test by calling TokenService directly on the fixture's
 * database. Requests go through RequestAsync, which can use another token or client. Ok asserts
 * success, Send returns the status and problem type, and QueueAsync reads the active queue. Every
 * device shares one queue, so tests that depend on its contents first empty it with DELETE.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging.Abstractions;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Internal;
using PelvaZo.Tests.RemoteServer.Library;

namespace PelvaZo.Tests.RemoteServer.Queue;

/// <summary>The queue, session, playback and hub routes of a running pelvazo-remote, each test with a device token of its own.</summary>
[Collection(nameof(LibraryServer))]
public sealed class QueueSessionHubTests(LibraryServer server) : IAsyncLifetime
{
    private string _token = "";

    public async Task InitializeAsync() => _token = (await MintAsync("queue-tests")).Token;

    public Task DisposeAsync() => Task.CompletedTask;

    private async Task<(string Id, string Token)> MintAsync(string name)
    {
        // Mints through TokenService directly, not over HTTP, and returns the device id with the
        // raw bearer token.
        var minted = await new TokenService(server.Db, NullLogger<TokenService>.Instance).MintAsync(name);
        return (minted.Id.ToString(), minted.RawToken);
    }

    private async Task<HttpResponseMessage> RequestAsync(string method, string path, object? body = null, string? token = null, HttpClient? http = null)
    {
        // A null body sends no content, as the DELETE calls need.
        using var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", token ?? _token);
        // Without an explicit client, the fixture's client is used; the hub test passes its HTTPS
        // client.
        return await (http ?? server.Http).SendAsync(request);
    }

    private async Task<(HttpStatusCode, string?)> Send(string method, string path, object? body = null)
        => await LibraryServer.ProblemAsync(await RequestAsync(method, path, body));

    private async Task Ok(string method, string path, object? body = null, string? token = null, HttpClient? http = null)
    {
        var response = await RequestAsync(method, path, body, token, http);
        // The failure message carries the method, path, status code and response body.
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }

    private async Task<QueueDto> QueueAsync() => (await (await RequestAsync("GET", "/api/v1/queue")).Content.ReadFromJsonAsync<QueueDto>())!;

    /// <summary>
    /// Joins statuses with commas, for example "Unplayed,Playing".
    /// </summary>
    private static string Statuses(QueueDto queue) => string.Join(",", queue.Items.Select(item => item.Status));

    [Fact]
    public async Task Queue_routes_fill_reorder_and_empty_the_active_queue()
    {
        // The playlist gets t[1], t[2] and t[3], so queuing it appends those three.
        int[] t = [server.Ids["Night Drive"], server.Ids["Blue Hour"], server.Ids["Sunrise"], server.Ids["hum"]];
        var playlist = (await (await RequestAsync("POST", "/api/v1/playlists", new CreatePlaylistDto("Evening", ""))).Content.ReadFromJsonAsync<PlaylistDto>())!;
        await Ok("POST", $"/api/v1/playlists/{playlist.Id}/tracks", new AddPlaylistTracksDto(t[1..]));

        await Ok("DELETE", "/api/v1/queue");
        await Ok("POST", "/api/v1/queue/tracks", new AddQueueTracksDto([t[0], t[1]]));
        // With nothing played yet, "play next" goes to the front.
        await Ok("POST", "/api/v1/queue/tracks/next", new AddQueueTracksDto([t[3]]));
        await Ok("POST", "/api/v1/queue/playlist", new AddQueuePlaylistDto(playlist.Id));
        var queue = await QueueAsync();
        // Appending the playlist gives t3,t0,t1,t1,t2,t3, and only the three playlist items carry
        // its name.
        Assert.Equal([t[3], t[0], t[1], t[1], t[2], t[3]], queue.Items.Select(item => item.Track!.Id));
        Assert.Equal([null, null, null, "Evening", "Evening", "Evening"], queue.Items.Select(item => item.GroupName));
        Assert.Equal([0, 1, 2, 3, 4, 5], queue.Items.Select(item => item.Position));

        // The chosen item plays; play next lands after it.
        await Ok("PATCH", $"/api/v1/queue/items/{queue.Items[1].Id}", new PatchQueueItemDto(null, null, true));
        // t2 goes to position 2, right after the playing item, so the queue now has seven items.
        await Ok("POST", "/api/v1/queue/tracks/next", new AddQueueTracksDto([t[2]]));
        queue = await QueueAsync();
        Assert.Equal((1, "Unplayed,Playing,Unplayed,Unplayed,Unplayed,Unplayed,Unplayed"), (queue.CurrentPosition, Statuses(queue)));
        Assert.Equal(t[2], queue.Items[2].Track!.Id);

        // Moves and removals keep the playing item current wherever it lands.
        var last = queue.Items[^1].Id;
        // Moving the last item to the front pushes the playing item from position 1 to 2.
        await Ok("PATCH", $"/api/v1/queue/items/{last}", new PatchQueueItemDto(0, "skipped", null));
        // This removes the item that sat at index 3 before the move. Six items remain, and the
        // playing one stays at 2.
        await Ok("DELETE", $"/api/v1/queue/items/{queue.Items[3].Id}");
        queue = await QueueAsync();
        Assert.Equal((last, 2, "Skipped,Unplayed,Playing,Unplayed,Unplayed,Unplayed"), (queue.Items[0].Id, queue.CurrentPosition, Statuses(queue)));

        // Shuffle trades places among the unplayed items after the playing one.
        await Ok("PUT", "/api/v1/queue/repeat", new RepeatQueueDto(true));
        // With the playing item at 2, the first three ids keep their places and only the last
        // three may change order.
        await Ok("POST", "/api/v1/queue/shuffle");
        var shuffled = await QueueAsync();
        Assert.True(shuffled.RepeatSession);
        Assert.Equal(queue.Items.Take(3).Select(item => item.Id), shuffled.Items.Take(3).Select(item => item.Id));
        Assert.Equal(queue.Items.Skip(3).Select(item => item.Id).Order(), shuffled.Items.Skip(3).Select(item => item.Id).Order());

        // The item at the position plays and the one playing before counts as played.
        await Ok("PUT", "/api/v1/queue/position", new QueuePositionDto(4));
        await Ok("DELETE", "/api/v1/queue/played");
        queue = await QueueAsync();
        Assert.Equal((3, "Skipped,Unplayed,Unplayed,Playing,Unplayed"), (queue.CurrentPosition, Statuses(queue)));
        Assert.Equal(shuffled.Items[4].Id, queue.Items[3].Id);

        await Ok("DELETE", "/api/v1/queue");
        Assert.Empty((await QueueAsync()).Items);
    }

    [Fact]
    public async Task Session_state_is_saved_with_its_owner_and_read_back_with_the_queue()
    {
        await Ok("DELETE", "/api/v1/queue");
        await Ok("POST", "/api/v1/queue/tracks", new AddQueueTracksDto([server.Ids["Sunrise"]]));
        var item = (await QueueAsync()).Items[0];

        // The update names the queued item and its track; the cursor read back must hold the same
        // values.
        await Ok("PUT", "/api/v1/session/state", new SessionStateUpdateDto(item.Track!.Id, item.Id, 1500, true, true, "all", 0.7));

        var session = (await (await RequestAsync("GET", "/api/v1/session")).Content.ReadFromJsonAsync<SessionSnapshotDto>())!;
        Assert.Equal(new PlaybackCursorDto(item.Track.Id, item.Id, 1500, true, true, "all", 0.7), session.Cursor);
        // The owner is the device whose token saved the state.
        Assert.Equal("queue-tests", session.Owner!.DeviceName);
        Assert.Equal(item.Id, Assert.Single(session.Queue.Items).Id);
    }

    [Fact]
    public async Task Playback_answers_503_when_the_host_has_no_player()
    {
        // The fixture's server has no player, so both playback routes answer 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await RequestAsync("GET", "/api/v1/playback")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await RequestAsync("POST", "/api/v1/playback/commands", new HostPlaybackCommandDto("pause"))).StatusCode);
    }

    [Fact]
    public async Task Queue_and_session_errors_give_their_status_and_problem_type()
    {
        var (bad, missing) = ((HttpStatusCode.BadRequest, "bad-request"), (HttpStatusCode.NotFound, "not-found"));
        var track = server.Ids["Night Drive"];
        await Ok("DELETE", "/api/v1/queue");
        // A position in an empty queue is a bad request, not a missing item.
        Assert.Equal(bad, await Send("PUT", "/api/v1/queue/position", new QueuePositionDto(0)));
        await Ok("POST", "/api/v1/queue/tracks", new AddQueueTracksDto([track]));
        var item = (await QueueAsync()).Items[0].Id;

        Assert.Equal(bad, await Send("POST", "/api/v1/queue/tracks", new AddQueueTracksDto([])));
        // One unknown id among the tracks refuses the whole request; the final check shows t0 was
        // not added.
        Assert.Equal(bad, await Send("POST", "/api/v1/queue/tracks/next", new AddQueueTracksDto([track, 9999])));
        // Id 0 is refused as invalid, while an unused id such as 9999 is not found.
        Assert.Equal(bad, await Send("POST", "/api/v1/queue/playlist", new AddQueuePlaylistDto(0)));
        Assert.Equal(missing, await Send("POST", "/api/v1/queue/playlist", new AddQueuePlaylistDto(9999)));
        Assert.Equal(bad, await Send("PATCH", $"/api/v1/queue/items/{item}", new PatchQueueItemDto(0, "loud", null)));
        // Position 1 is out of range in a one-item queue; so is queue position 1 below.
        Assert.Equal(bad, await Send("PATCH", $"/api/v1/queue/items/{item}", new PatchQueueItemDto(1, null, null)));
        Assert.Equal(missing, await Send("PATCH", "/api/v1/queue/items/9999", new PatchQueueItemDto(null, null, true)));
        Assert.Equal(missing, await Send("DELETE", "/api/v1/queue/items/9999"));
        Assert.Equal(bad, await Send("PUT", "/api/v1/queue/position", new QueuePositionDto(1)));
        // The track id does not match the item's track, which is "Night Drive".
        Assert.Equal(bad, await Send("PUT", "/api/v1/session/state", new SessionStateUpdateDto(server.Ids["Sunrise"], item, 0, false, false, "off", 1)));
        Assert.Equal(bad, await Send("PUT", "/api/v1/session/state", new SessionStateUpdateDto(null, null, 0, false, false, "twice", 1)));
        // 3 as the last value is refused; 0.5 and 0.7 pass elsewhere in this class.
        Assert.Equal(bad, await Send("PUT", "/api/v1/session/state", new SessionStateUpdateDto(null, null, 0, false, false, "off", 3)));
        // The refused calls left the queue as it was.
        Assert.Equal([item], (await QueueAsync()).Items.Select(i => i.Id));
    }

    [Fact]
    public async Task Hub_clients_hear_server_changes_and_what_admin_commands_did_in_their_own_process()
    {
        // The certificate matters only to a server that serves one.
        using var https = await server.StartAsync(null, "--tls", "SelfSigned");
        var (phoneId, phone) = await MintAsync("hub-phone");
        var (_, tablet) = await MintAsync("hub-tablet");
        // The command prints the fingerprint with a line break, which Trim removes.
        var fingerprint = (await server.CommandAsync("--print-fingerprint")).Trim();
        await using var phoneHub = await HubListener.StartAsync(https.BaseAddress!, phone, fingerprint);
        await using var tabletHub = await HubListener.StartAsync(https.BaseAddress!, tablet, fingerprint);

        // A change made with the phone's token is heard by the tablet's hub.
        await Ok("DELETE", "/api/v1/queue", token: phone, http: https);
        Assert.Equal("queue", (await tabletHub.NextAsync<SessionChangedDto>()).ChangeKind);
        // Saving session state is heard twice: as a "state" change and as a move naming the phone
        // as owner.
        await Ok("PUT", "/api/v1/session/state", new SessionStateUpdateDto(null, null, 0, true, false, "off", 0.5), phone, https);
        Assert.Equal("state", (await tabletHub.NextAsync<SessionChangedDto>()).ChangeKind);
        Assert.Equal(("hub-phone", phoneId), (await tabletHub.NextAsync<PlaybackMovedDto>()) is var moved ? (moved.OwnerDeviceName, moved.OwnerDeviceId) : default);
        await Ok("POST", "/api/v1/playlists", new CreatePlaylistDto("Road", ""), phone, https);
        Assert.Equal("created", (await tabletHub.NextAsync<PlaylistChangedDto>()).ChangeKind);

        // After splitting on line breaks, the second line of the command's output is the new
        // fingerprint.
        var regenerated = (await server.CommandAsync("--regenerate-cert")).Split('\n', StringSplitOptions.TrimEntries)[1];
        // The rotation ran in the command's own process, yet the tablet hears the fingerprint it
        // printed.
        Assert.Equal(regenerated, (await tabletHub.NextAsync<PairingRotatedDto>()).NewFingerprint);

        await server.CommandAsync("--revoke-device", phoneId);
        Assert.Equal("revoked", (await phoneHub.NextAsync<RevokedDto>()).Reason);
        Assert.True(phoneHub.Session.IsRevoked);
        // Once revoked, the phone's token is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await RequestAsync("GET", "/api/v1/queue", token: phone, http: https)).StatusCode);

        // The other device stays connected, now pinned to the new certificate.
        await Ok("DELETE", "/api/v1/queue/played", token: tablet, http: https);
        Assert.Equal("queue", (await tabletHub.NextAsync<SessionChangedDto>()).ChangeKind);
    }
}
