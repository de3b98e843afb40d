/*
 * Runs the remote client end to end against a pelvazo-remote server that the shared LibraryServer
 * fixture starts once for the collection. PairedAsync starts the server lazily on the first call,
 * in Lan mode with self-signed TLS and mDNS advertising turned off. It adds a device, stores the
 * pairing blob and the certificate fingerprint in in-memory credentials, and builds a pinned,
 * bearer-authenticated client along with a map from track titles to server ids. Every test except
 * the discovery one awaits that one shared pairing, so they all act on the same server state. The
 * discovery test instead launches its own advertising server inside a separate Linux network
 * namespace.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using PelvaZo.Services.Connectivity;
using PelvaZo.Services.Playlists;
using PelvaZo.Tests.RemoteServer;
using PelvaZo.Tests.RemoteServer.Library;
using static PelvaZo.Tests.RemoteServer.Library.TestLibrary;

namespace PelvaZo.Tests.Client.Integration;

/// <summary>
/// Putting the class in one collection gives every test the same LibraryServer instance, and xUnit
/// runs the tests of a collection one at a time rather than in parallel.
/// </summary>
[CollectionDefinition(nameof(RemoteClientServerTests))]
public sealed class RemoteClientServerCollection : ICollectionFixture<LibraryServer>;

/// <summary>
/// The remote client (002) against pelvazo-remote serving a <see cref="TestLibrary"/> with
/// --bind Lan (self-signed TLS, mDNS off), paired the way the desktop pairs: a blob from
/// --add-device, validated, kept in the connection and pin stores, and every call made through a
/// client that pins the stored fingerprint.
/// </summary>
[Collection(nameof(RemoteClientServerTests))]
public sealed class RemoteClientServerTests(LibraryServer server)
{
    /// <summary>
    /// Holds what pairing leaves behind: the decoded blob, the credential store that keeps it and
    /// the pin, the pinned client, and Ids, which maps each library track's title to its server id
    /// so tests can name tracks.
    /// </summary>
    private sealed record Paired(PairingBlob Pairing, MemoryCredentials Credentials, RemoteClient Client, Dictionary<string, int> Ids);

    /// <summary>One Lan server and one pairing for the collection.</summary>
    private static Task<Paired>? s_paired;

    /// <summary>
    /// The static field caches the first call's task, so later tests await the same pairing; a
    /// faulted task stays cached too, and every later test rethrows its exception.
    /// </summary>
    private Task<Paired> PairedAsync() => s_paired ??= PairAsync();

    private async Task<Paired> PairAsync()
    {
        // The environment variable turns mDNS advertising off, and --bind Lan with --tls
        // SelfSigned makes the server serve HTTPS. Only the port of the base address is kept,
        // because the pairing blob supplies the token and the fingerprint.
        var port = (await server.StartAsync(new Dictionary<string, string> { ["PELVAZO_RemoteServer__AdvertiseMdns"] = "false" }, "--bind", "Lan", "--tls", "SelfSigned")).BaseAddress!.Port;
        // The device id is discarded because the laptop device is never revoked.
        var (pairing, _) = await AddDeviceAsync("laptop", port);
        var credentials = new MemoryCredentials();
        // Saving the pairing has to come before Connect, which reads it back through TryLoad.
        new RemoteConnectionStore(credentials).Save(pairing);
        // The pin is stored under the same "localhost:port" key that AddDeviceAsync writes into
        // the endpoint, and Connect and the hub sessions use the same store.
        await new CredentialProviderPinnedCertStore(credentials).SetAsync($"localhost:{port}", pairing.CertFingerprint!);
        var client = Connect(credentials);
        // A null query returns every track. ToDictionary throws if two tracks share a title, so
        // the titles in TestLibrary have to stay unique.
        var ids = (await new RemoteLibraryBrowseService(client).SearchTracksAsync(null)).ToDictionary(r => r.Track.Title!, r => r.Track.Id);
        return new Paired(pairing, credentials, client, ids);
    }

    /// <summary>The blob --add-device prints; it names this machine, which the test reaches on loopback.</summary>
    private async Task<(PairingBlob Pairing, string Id)> AddDeviceAsync(string name, int port)
    {
        // TrimEntries also strips a trailing carriage return from each line, so the prefix match
        // and the extracted values carry no whitespace.
        var lines = (await server.CommandAsync("--add-device", name, "--bind", "Lan", "--port", port.ToString())).Split('\n', StringSplitOptions.TrimEntries);
        // Returns the text after "key=" on the single matching line; for example, "id=abc" with
        // key "id" yields "abc". Single throws when the key is missing or appears twice.
        string Value(string key) => lines.Single(line => line.StartsWith(key + "="))[(key.Length + 1)..];
        // The with expression keeps the token and fingerprint but sets the endpoint to localhost
        // on the given port, so the test reaches the server on loopback.
        return (PairingBlob.Decode(Value("pairing-blob")) with { Endpoint = $"https://localhost:{port}" }, Value("id"));
    }

    /// <summary>A client for the stored pairing that pins the stored fingerprint.</summary>
    private static RemoteClient Connect(IApiCredentialProvider credentials)
    {
        // The null-forgiving operator relies on every caller having saved a pairing into these
        // credentials first.
        var pairing = new RemoteConnectionStore(credentials).TryLoad()!;
        // Requests pass through the pinning handler, which reads pins from the same credentials,
        // before reaching a plain SocketsHttpHandler.
        var http = new HttpClient(new CertificatePinningHandler(new CredentialProviderPinnedCertStore(credentials), new SocketsHttpHandler()))
            { BaseAddress = new Uri(pairing.Endpoint) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", pairing.Token);
        return new RemoteClient(http);
    }

    /// <summary>
    /// Bounds a wait for an event to 20 seconds, so an event that never arrives fails the test with
    /// a TimeoutException instead of hanging it.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(20));

    [Fact]
    public async Task A_pairing_from_add_device_validates_and_is_kept_while_a_wrong_pin_or_a_revoked_token_is_refused()
    {
        var paired = await PairedAsync();
        var validator = new RemoteConnectionValidator(new ConnectivityService(server.Db));

        var result = await validator.ValidateAsync(paired.Pairing);
        // A well-formed fingerprint made of 32 colon-joined "AB" pairs does not match the server's
        // certificate, so validation has to report TlsPinMismatch.
        var wrongPin = await validator.ValidateAsync(paired.Pairing with { CertFingerprint = string.Join(":", Enumerable.Repeat("AB", 32)) });
        // A second device, "old", is added on the same port and then revoked by its id, which
        // leaves it with an otherwise valid blob that the server must now refuse as Unauthorized.
        var old = await AddDeviceAsync("old", new Uri(paired.Pairing.Endpoint).Port);
        await server.CommandAsync("--revoke-device", old.Id);
        var revoked = await validator.ValidateAsync(old.Pairing);

        // A successful result carries server info whose TlsMode echoes the --tls option the server
        // was started with.
        Assert.Equal((RemoteConnectionValidationOutcome.Success, "SelfSigned"), (result.Outcome, result.ServerInfo!.TlsMode));
        Assert.Equal(RemoteConnectionValidationOutcome.TlsPinMismatch, wrongPin.Outcome);
        Assert.Equal(RemoteConnectionValidationOutcome.Unauthorized, revoked.Outcome);
        // What the stores kept reaches the server again.
        Assert.Equal(paired.Pairing, new RemoteConnectionStore(paired.Credentials).TryLoad());
        // This client is rebuilt solely from what the stores saved, which proves the saved pairing
        // and pin are enough to reach the server.
        using var again = Connect(paired.Credentials);
        // Four is the size of the whole TestLibrary, the same count the browsing test sees under
        // its root folder.
        Assert.Equal(4, (await again.GetTracksAsync(1, 10))!.TotalCount);
    }

    [Fact]
    public async Task The_hub_session_hears_a_playlist_change_made_over_the_api_and_its_revocation()
    {
        var paired = await PairedAsync();
        var endpoint = new Uri(paired.Pairing.Endpoint);
        // A separate tablet device is paired here, so revoking it ends only this session and
        // leaves the shared laptop pairing that other tests use intact.
        var (tablet, id) = await AddDeviceAsync("tablet", endpoint.Port);
        using var connectivity = new ConnectivityService(server.Db);
        // The session uses the shared pin store, which already holds the server's fingerprint
        // under localhost:port, together with the tablet's own token and server name.
        await using var session = RemoteHubSession.Build(endpoint, tablet.Token, new CredentialProviderPinnedCertStore(paired.Credentials), tablet.ServerName, connectivity: connectivity);
        // The handlers are attached before StartAsync so no event is missed. TrySetResult keeps
        // only the first event and ignores any later ones.
        var changed = new TaskCompletionSource<PlaylistChangedDto>();
        var revoked = new TaskCompletionSource<RevokedDto>();
        session.PlaylistChanged += e => changed.TrySetResult(e);
        session.Revoked += e => revoked.TrySetResult(e);
        // The token of a start bounds the start alone: cancelling it later keeps the connection.
        using (var start = new CancellationTokenSource())
        {
            await session.StartAsync(start.Token);
            // If the start token stayed tied to the connection, this cancel would drop it and the
            // later wait for PlaylistChanged would time out.
            start.Cancel();
        }
        // A swapped certificate fails the pin: a session whose store pins another fingerprint is refused.
        var otherPin = new CredentialProviderPinnedCertStore(new MemoryCredentials());
        // This store is empty except for a wrong pin under the same host:port key, so the TLS
        // handshake fails and StartAsync throws HttpRequestException.
        await otherPin.SetAsync($"localhost:{endpoint.Port}", string.Join(":", Enumerable.Repeat("AB", 32)));
        await using (var pinnedElsewhere = RemoteHubSession.Build(endpoint, tablet.Token, otherPin))
            await Assert.ThrowsAsync<HttpRequestException>(() => pinnedElsewhere.StartAsync());

        // The playlist is created through the laptop's REST client, yet the tablet's hub session
        // has to receive it as a "created" change carrying the new id.
        var playlist = await new RemotePlaylistService(paired.Client).CreatePlaylistAsync("Hub");
        Assert.Equal(new PlaylistChangedDto(playlist.Id, "created"), await Within(changed.Task));

        // Revoking the tablet device pushes a Revoked event to its open session, which then
        // reports IsRevoked.
        await server.CommandAsync("--revoke-device", id);
        await Within(revoked.Task);
        Assert.True(session.IsRevoked);
    }

    [Fact]
    public async Task Browsing_returns_the_servers_tracks_albums_artists_facets_and_folders()
    {
        var paired = await PairedAsync();
        var endpoint = new Uri(paired.Pairing.Endpoint);
        // The second argument builds each track's stream URI from the server endpoint, and that
        // URI becomes Track.FilePath, as the Sunrise assertion checks.
        var browse = new RemoteLibraryBrowseService(paired.Client, id => new Uri(endpoint, $"/api/v1/tracks/{id}/stream"));

        var tracks = await browse.SearchTracksAsync(null);
        // Ordinal comparison sorts uppercase letters before lowercase ones, so "hum" comes last.
        Assert.Equal(["Blue Hour", "Night Drive", "Sunrise", "hum"], tracks.Select(r => r.Track.Title).Order(StringComparer.Ordinal));
        Assert.Equal($"https://localhost:{endpoint.Port}/api/v1/tracks/{paired.Ids["Sunrise"]}/stream", tracks.Single(r => r.Track.Title == "Sunrise").Track.FilePath);
        // OrderBy on a bool puts false before true, and only the jazz album's key is false, so the
        // jazz album comes first.
        Assert.Equal([(JazzAlbum, Jazz, 2), (RockAlbum, Rock, 1)], (await browse.GetAlbumsAsync()).Select(a => (a.Title, a.Artist, a.TrackCount)).OrderBy(a => a.Title != JazzAlbum));
        Assert.Contains((Rock, 1, 1), (await browse.GetArtistsAsync()).Select(a => (a.Name, a.AlbumCount, a.TrackCount)));
        // The expected order is the server's, Night Drive before Blue Hour, and not alphabetical.
        Assert.Equal(["Night Drive", "Blue Hour"], (await browse.GetTracksByAlbumAsync(JazzAlbum, Jazz)).Select(t => t.Title));
        // Order on tuples compares Value first and Count second.
        Assert.Equal([("Jazz", 2), ("Rock", 1)], (await browse.GetGenreFacetsAsync()).Select(f => (f.Value, f.Count)).Order());
        Assert.Equal([("Calm", 2), ("Energetic", 1), ("Melancholic", 1)], (await browse.GetMoodFacetsAsync()).Select(f => (f.Value, f.Count)).Order());

        // The library has one root folder, "music", holding all four tracks. Its child "Loose"
        // holds the one track that sits outside the artist folders.
        var root = (await browse.GetFolderTreeAsync()).Single();
        Assert.Equal(("music", 4), (root.DisplayName, root.TrackCount));
        Assert.Equal(["Loose", Jazz, Rock], root.Children.Select(c => c.DisplayName).Order(StringComparer.Ordinal));
        // A folder's Path is the server's key for it, and GetTracksByFolderAsync is called with
        // that key.
        Assert.Equal(["hum"], (await browse.GetTracksByFolderAsync(root.Children.Single(c => c.DisplayName == "Loose").Path)).Select(t => t.Title));
    }

    [Fact]
    public async Task Playlists_are_edited_exported_imported_and_favorites_read_on_the_server()
    {
        var paired = await PairedAsync();
        var (client, ids) = (paired.Client, paired.Ids);
        var writer = new PlaylistExportFileWriter(new FileSystem(), server.Db);
        var playlists = new RemotePlaylistService(client);
        var transfers = new RemotePlaylistImportExportService(client, writer);
        // The favorites service combines the playlist and transfer services and shares the same
        // export writer with them.
        var favorites = new RemoteFavoritesPlaylistService(playlists, transfers, writer);
        // The folder is deleted only at the end of the test, so a failed assertion leaves it on
        // disk.
        var folder = Directory.CreateTempSubdirectory("pelvazo-client-export-");

        var road = await playlists.CreatePlaylistAsync("Road");
        // Trace of the edits: the tracks start as [Night Drive, Sunrise, Blue Hour]; moving Blue
        // Hour to index 0 gives [Blue Hour, Night Drive, Sunrise]; removing Sunrise leaves [Blue
        // Hour, Night Drive].
        await playlists.AddTracksAsync(road.Id, [ids["Night Drive"], ids["Sunrise"], ids["Blue Hour"]]);
        await playlists.MoveTrackAsync(road.Id, ids["Blue Hour"], 0);
        await playlists.RemoveTrackAsync(road.Id, ids["Sunrise"]);
        await playlists.RenamePlaylistAsync(road.Id, "Road trip");
        Assert.Equal(["Blue Hour", "Night Drive"], (await playlists.GetPlaylistByIdAsync(road.Id))!.Tracks.OrderBy(t => t.Position).Select(t => t.Track!.Title));
        // SummaryTrackCount counts the two tracks that remain after the edits.
        Assert.Contains(("Road trip", 2), (await playlists.GetAllPlaylistsAsync()).Select(p => (p.Name, p.SummaryTrackCount)));

        var file = Path.Combine(folder.FullName, "road.m3u");
        await transfers.ExportToM3UAsync(road.Id, file);
        Assert.Contains($"pelvazo://track/{ids["Blue Hour"]}", await File.ReadAllTextAsync(file));
        var imported = await transfers.ImportFromM3UAsync(file);
        Assert.Equal(["Blue Hour", "Night Drive"], (await playlists.GetPlaylistTracksAsync(imported.Id)).OrderBy(t => t.Position).Select(t => t.Track!.Title));

        (await client.Http.PatchAsJsonAsync($"/api/v1/tracks/{ids["Sunrise"]}", new TrackPatchDto(null, true))).EnsureSuccessStatusCode();
        // The PATCH just before sets the second field of Sunrise's patch to true, and the
        // favorites playlist then holds exactly Sunrise.
        Assert.Equal(["Sunrise"], (await favorites.GetOrCreateFavoritesPlaylistAsync()).Tracks.Select(t => t.Track!.Title));
        await favorites.ExportFavoritesAsync(Path.Combine(folder.FullName, "favorites.pls"), "pls");
        // Each PLS entry is written as "Artist - Title".
        Assert.Contains("Sol & Luna - Sunrise", await File.ReadAllTextAsync(Path.Combine(folder.FullName, "favorites.pls")));
        folder.Delete(true);
    }

    [Fact]
    public async Task A_dynamic_playlist_is_generated_on_the_server_in_the_background()
    {
        var paired = await PairedAsync();
        // The settings name the playlist "Calm jazz" and seed it with the genre Jazz. The id is 0
        // because the server assigns one, which the response then carries.
        var settings = new DynamicPlaylistSettingsDto(0, "Calm jazz", 5, 0, false, false, false, null!, null!, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0,
            null, null, null, null, null, null, null, [new DynamicPlaylistSeedDto("genre", "Jazz", null)], "Off");
        var created = await paired.Client.Http.PostAsJsonAsync("/api/v1/playlists/dynamic", settings);
        var id = (await created.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<DynamicPlaylistSettingsDto>())!.PlaylistId;
        var playlists = new RemotePlaylistService(paired.Client);
        var background = new RemotePlaylistGenerationBackgroundService(new RemotePlaylistGeneratorService(paired.Client), playlists);
        var completed = new TaskCompletionSource<PlaylistGenerationCompleted>();
        // The Completed handler is attached before the start, because generation runs in the
        // background and reports only through this event.
        background.Completed += c => completed.TrySetResult(c);

        // Started means the generation was accepted; the result arrives later through Completed.
        Assert.Equal(PlaylistGenerationStartStatus.Started, (await background.StartGenerationAsync(id)).Status);
        var done = await Within(completed.Task);

        // Two tracks matches the library's two Jazz tracks, which are the Jazz count in the
        // browsing test's genre facets.
        Assert.Equal(("Calm jazz", true, 2), (done.PlaylistName, done.Succeeded, done.TrackCount));
        Assert.Equal(["Blue Hour", "Night Drive"], (await playlists.GetPlaylistTracksAsync(id)).Select(t => t.Track!.Title).Order());
        Assert.Equal(2, (await playlists.GetGenerationHistoryAsync(id)).Single().TrackCount);
    }

    [Fact]
    public async Task Plays_are_counted_and_the_session_state_is_kept_on_the_server()
    {
        var paired = await PairedAsync();
        var (client, ids) = (paired.Client, paired.Ids);
        // The play is dated one minute in the past.
        var playedAt = DateTime.UtcNow.AddMinutes(-1);
        var plays = new RemotePlayEventService(client);
        // The server counts these two events for Night Drive as one play and one completion, as
        // asserted below.
        await plays.RecordAsync(ids["Night Drive"], null, playedAt, 1000, false, false, false);
        await plays.RecordAsync(ids["Night Drive"], null, playedAt, 2000, true, false, true);

        await using (var state = new RemotePlaybackStateService(client))
        {
            // The first save sends the whole state: the current track, the repeat mode and the
            // volume.
            await state.SaveStateAsync(new PlaybackState { CurrentTrackId = ids["Blue Hour"], RepeatMode = "all", Volume = 0.4 });
            // A position change is held by the coalescer and sent when the service is disposed.
            await state.SaveStateAsync(new PlaybackState { CurrentTrackId = ids["Blue Hour"], CurrentPositionMs = 900, RepeatMode = "all", Volume = 0.4 });
        }

        var track = await new RemoteLibraryBrowseService(client).GetTrackWithFullDetailsAsync(ids["Night Drive"]);
        Assert.Equal((1, 1), (track!.PlayCount, track.CompletedCount));
        // A fresh service loads the state back from the server. IsPaused comes back true even
        // though neither save set it, and the owner is "laptop", the name the shared device was
        // added under.
        var loaded = await new RemotePlaybackStateService(client).LoadStateAsync();
        Assert.Equal((ids["Blue Hour"], 900, "all", 0.4, true, "laptop"),
            (loaded!.CurrentTrackId, loaded.CurrentPositionMs, loaded.RepeatMode, loaded.Volume, loaded.IsPaused, loaded.OwnerDeviceName));
    }

    /// <summary>
    /// setns from the C library moves the calling thread into the namespace that the file
    /// descriptor refers to. SetLastError keeps errno available.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int setns(int fd, int nstype);

    /// <summary>
    /// mDNS must not leave this machine, so the advertising server runs in a network namespace of
    /// its own whose only interface is a multicast-capable loopback, and the probe runs on a thread
    /// that joins that namespace (needs root, as the sandbox and CI have).
    /// </summary>
    [Fact]
    public async Task Discovery_finds_a_server_that_advertises_itself_by_mdns()
    {
        var port = RemoteServerHostTests.FreePort();
        var start = server.Remote("--bind", "Lan", "--port", port.ToString());
        start.FileName = "unshare";
        string[] netns = ["-n", "sh", "-c", "ip link set lo up multicast on && ip route add 224.0.0.0/4 dev lo && exec \"$@\"", "sh", "dotnet"];
        for (var i = 0; i < netns.Length; i++) start.ArgumentList.Insert(i, netns[i]);
        using var advertiser = Process.Start(start)!;
        var log = new System.Text.StringBuilder();
        // The output handlers run on other threads, so the log is locked both here and when it is
        // read for the failure message.
        advertiser.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        advertiser.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        advertiser.BeginOutputReadLine();
        advertiser.BeginErrorReadLine();
        // Until unshare has made its namespace, /proc/<pid>/ns/net still names this process's own.
        string NetNs(string pid) => File.ResolveLinkTarget($"/proc/{pid}/ns/net", false)!.Name;
        // Polls every 50 ms, up to 200 times (10 seconds), until the advertiser's namespace
        // differs from this process's or the advertiser exits.
        for (var wait = 0; wait < 200 && !advertiser.HasExited && NetNs(advertiser.Id.ToString()) == NetNs("self"); wait++)
            await Task.Delay(50);
        IReadOnlyList<PelvaZo.Remote.Client.DiscoveredServer> found = [];
        var discovery = new ServerDiscoveryService(new ConnectivityService(server.Db));
        // joined starts at -1, so a probe that never reaches setns fails the assertion below.
        var joined = -1;
        Exception? failure = null;
        // setns changes only the calling thread, so the probe runs on a dedicated thread and the
        // rest of the test process stays in its own namespace.
        var probe = new Thread(() =>
        {
            // The probe's sockets are made on this thread, so they live in the server's namespace.
            using var ns = File.OpenHandle($"/proc/{advertiser.Id}/ns/net");
            // setns returns 0 on success, and the discovery loop runs only in that case.
            joined = setns((int)ns.DangerousGetHandle(), 0x40000000);
            try
            {
                // Runs up to 30 one-second discovery rounds and stops at the first non-empty
                // result or when the advertiser exits. GetResult blocks, which keeps the call on
                // this thread.
                for (var attempt = 0; joined == 0 && attempt < 30 && found.Count == 0 && !advertiser.HasExited; attempt++)
                    found = discovery.DiscoverAsync(TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
            }
            catch (Exception e) { failure = e; }
        });
        probe.Start();
        // The blocking Join runs inside Task.Run so the async test does not block its own thread.
        await Task.Run(probe.Join);
        // Kill(true) stops the whole process tree started from unshare.
        advertiser.Kill(true);

        Assert.Equal(0, joined);
        Assert.Null(failure);
        lock (log) Assert.True(found.Count == 1, $"{found.Count} servers found; the advertiser printed:\n{log}");
        var discovered = found[0];
        Assert.Equal(($"PelvaZo on {Environment.MachineName}", new Uri($"https://127.0.0.1:{port}"), 1), (discovered.DisplayName, discovered.Endpoint, discovered.ApiMajor));
    }
}
