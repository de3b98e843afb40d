/*
 * Runs the playlist routes of the shared pelvazo-remote over the scanned test library. It covers
 * create, rename and delete with hub notices, queue cleanup, adding and moving tracks, dynamic
 * generation and its exclusions, AI notes from a local chat server, export and import round trips,
 * and problem codes. The helpers turn titles into ids through server.Ids and read playlists back
 * by Position. The collection shares one database, so the tests filter hub events by playlist id
 * and restore the AI provider in a finally block.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Stubs.AiChat;
using PelvaZo.Tests.RemoteServer.Library;

namespace PelvaZo.Tests.RemoteServer.Playlists;

/// <summary>Each group of PlaylistsController's routes, called on pelvazo-remote over the scanned test library.</summary>
[Collection(nameof(LibraryServer))]
public sealed class PlaylistRoutesTests(LibraryServer server)
{
    private const string P = "/api/v1/playlists";

    private HttpClient Http => server.Http;

    /// <summary>
    /// An unknown title throws KeyNotFoundException before any request is sent.
    /// </summary>
    private int[] Ids(params string[] titles) => titles.Select(title => server.Ids[title]).ToArray();

    /// <summary>
    /// Creates a static playlist, then adds the tracks in the given order, and fails if the add is
    /// refused.
    /// </summary>
    private async Task<int> CreateAsync(string name, params string[] titles)
    {
        var created = await (await Http.PostAsJsonAsync(P, new CreatePlaylistDto(name, null))).Content.ReadFromJsonAsync<PlaylistDto>();
        if (titles.Length > 0)
            (await Http.PostAsJsonAsync($"{P}/{created!.Id}/tracks", new AddPlaylistTracksDto(Ids(titles)))).EnsureSuccessStatusCode();
        return created!.Id;
    }

    /// <summary>
    /// Orders by Position, so the result shows the playlist's own order whatever order the JSON
    /// lists them in.
    /// </summary>
    private async Task<string[]> TitlesAsync(int id) =>
        (await Http.GetFromJsonAsync<PlaylistDetailDto>($"{P}/{id}"))!.Tracks.OrderBy(t => t.Position).Select(t => t.Track.Title).ToArray();

    /// <summary>
    /// The settings get a result limit of 3, the given name, AI-notes flag and seeds, and otherwise
    /// fixed values.
    /// </summary>
    private static DynamicPlaylistSettingsDto Dynamic(string name, bool aiNotes, params DynamicPlaylistSeedDto[] seeds) =>
        new(0, name, 3, 50, false, false, aiNotes, null, null, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0,
            null, null, null, null, null, null, null, seeds, "Off");

    private async Task<int> CreateDynamicAsync(DynamicPlaylistSettingsDto settings) =>
        (await (await Http.PostAsJsonAsync($"{P}/dynamic", settings)).Content.ReadFromJsonAsync<DynamicPlaylistSettingsDto>())!.PlaylistId;

    /// <summary>
    /// Counts the tracks that a dynamic playlist remembers as removed.
    /// </summary>
    private async Task<int> ExclusionsAsync(int id) => (await Http.GetFromJsonAsync<ExcludedTrackCountDto>($"{P}/{id}/exclusions"))!.Count;

    [Fact]
    public async Task Playlists_are_created_listed_renamed_and_deleted_and_each_change_reaches_the_hub()
    {
        // Hub handlers run on other threads, so the events are queued into a concurrent
        // collection.
        var changes = new ConcurrentQueue<PlaylistChangedDto>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(Http.BaseAddress!, "/hub/v1"), o => o.AccessTokenProvider = () => Task.FromResult<string?>(server.Token)).Build();
        hub.On<PlaylistChangedDto>(HubMethods.PlaylistChanged, changes.Enqueue);
        await hub.StartAsync();

        // Padding around the name is expected to be trimmed to Road Trip.
        var response = await Http.PostAsJsonAsync(P, new CreatePlaylistDto("  Road Trip ", "for the car"));
        var id = (await response.Content.ReadFromJsonAsync<PlaylistDto>())!.Id;
        Assert.Equal((HttpStatusCode.Created, $"/api/v1/playlists/{id}"), (response.StatusCode, response.Headers.Location?.ToString()));
        // A page size of 500 keeps playlists made by other tests from pushing this one off the
        // page.
        var page = await Http.GetFromJsonAsync<PagedResult<PlaylistDto>>($"{P}?pageSize=500");
        Assert.Contains(page!.Items, p => p.Id == id && p.Name == "Road Trip" && p.PlaylistType == "static");

        // Each patch passes null for the field it leaves alone, so each changes one field.
        await Http.PatchAsJsonAsync($"{P}/{id}", new UpdatePlaylistDto("Coast Road", null));
        await Http.PatchAsJsonAsync($"{P}/{id}", new UpdatePlaylistDto(null, "windows down"));
        var detail = (await Http.GetFromJsonAsync<PlaylistDetailDto>($"{P}/{id}"))!.Playlist;
        Assert.Equal(("Coast Road", "windows down"), (detail.Name, detail.Description));

        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"{P}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"{P}/{id}")).StatusCode);
        // Hub delivery is asynchronous, so the test waits up to about 5 seconds for the four
        // events of this id.
        for (var wait = 0; wait < 50 && changes.Count(c => c.PlaylistId == id) < 4; wait++)
            await Task.Delay(100);
        Assert.Equal(["created", "updated", "updated", "deleted"], changes.Where(c => c.PlaylistId == id).Select(c => c.ChangeKind));
    }

    [Fact]
    public async Task Deleting_a_queued_playlist_closes_the_queue_over_its_items_and_tells_the_hub()
    {
        var changes = new ConcurrentQueue<SessionChangedDto>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(Http.BaseAddress!, "/hub/v1"), o => o.AccessTokenProvider = () => Task.FromResult<string?>(server.Token)).Build();
        hub.On<SessionChangedDto>(HubMethods.SessionChanged, changes.Enqueue);
        await hub.StartAsync();
        // Waits up to about 5 seconds for the count, then requires it exactly, so an extra event
        // also fails.
        async Task Heard(int count)
        {
            for (var wait = 0; wait < 50 && changes.Count < count; wait++)
                await Task.Delay(100);
            Assert.Equal(count, changes.Count);
        }

        var id = await CreateAsync("Queued", "Blue Hour");
        // The clear, the playlist add and the track add each send a session change, making three.
        await Http.DeleteAsync("/api/v1/queue");
        await Http.PostAsJsonAsync("/api/v1/queue/playlist", new AddQueuePlaylistDto(id));
        await Http.PostAsJsonAsync("/api/v1/queue/tracks", new AddQueueTracksDto(Ids("Sunrise")));
        await Heard(3);
        // Deleting the playlist drops its queued items and sends a fourth change, and Sunrise is
        // renumbered to position 0.
        await Http.DeleteAsync($"{P}/{id}");
        await Heard(4);
        var queue = await Http.GetFromJsonAsync<QueueDto>("/api/v1/queue");
        Assert.Equal([(0, "Sunrise")], queue!.Items.Select(item => (item.Position, item.Track!.Title)));
    }

    [Fact]
    public async Task Tracks_are_added_once_removed_and_reordered_one_at_a_time_or_as_a_selection()
    {
        var id = await CreateAsync("Order", "Night Drive", "Blue Hour", "Sunrise");
        // Blue Hour is already present and is not added again. Only hum is appended.
        await Http.PostAsJsonAsync($"{P}/{id}/tracks", new AddPlaylistTracksDto(Ids("Blue Hour", "hum")));
        Assert.Equal(["Night Drive", "Blue Hour", "Sunrise", "hum"], await TitlesAsync(id));

        await Http.PatchAsJsonAsync($"{P}/{id}/tracks/{server.Ids["hum"]}", new MovePlaylistTrackDto(0));
        Assert.Equal(["hum", "Night Drive", "Blue Hour", "Sunrise"], await TitlesAsync(id));
        // Each selected track steps past its neighbour; one already at the end stays.
        await Http.PatchAsJsonAsync($"{P}/{id}/tracks/batch", new MovePlaylistTracksDto(Ids("Night Drive", "Sunrise"), 1));
        Assert.Equal(["hum", "Blue Hour", "Night Drive", "Sunrise"], await TitlesAsync(id));
        // From hum, Blue Hour, Night Drive, Sunrise, moving by -1 puts Night Drive at 1, then
        // Sunrise swaps with Blue Hour.
        await Http.PatchAsJsonAsync($"{P}/{id}/tracks/batch", new MovePlaylistTracksDto(Ids("Night Drive", "Sunrise"), -1));
        Assert.Equal(["hum", "Night Drive", "Sunrise", "Blue Hour"], await TitlesAsync(id));

        await Http.DeleteAsync($"{P}/{id}/tracks/{server.Ids["Night Drive"]}");
        await Http.PostAsJsonAsync($"{P}/{id}/tracks/batch/remove", new PlaylistTrackBatchDto(Ids("hum", "Blue Hour")));
        var tracks = (await Http.GetFromJsonAsync<PlaylistDetailDto>($"{P}/{id}"))!.Tracks;
        // After three removals the one remaining track is renumbered to position 0.
        Assert.Equal((0, "Sunrise"), (tracks.Single().Position, tracks.Single().Track.Title));
        // Only a dynamic playlist remembers what was taken out of it.
        Assert.Equal(0, await ExclusionsAsync(id));
    }

    private async Task<string[]> GenerateAsync(int id)
    {
        // Generation answers 204, and the new content is read back afterwards.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.PostAsJsonAsync($"{P}/{id}/generate", new GeneratePlaylistDto())).StatusCode);
        return await TitlesAsync(id);
    }

    [Fact]
    public async Task Dynamic_playlists_keep_their_seeds_and_settings_generate_from_them_and_leave_out_removed_tracks()
    {
        // Seeded by Night Drive, generation is expected to yield only Blue Hour.
        var id = await CreateDynamicAsync(Dynamic("Late", false, new DynamicPlaylistSeedDto("track", "Night Drive", server.Ids["Night Drive"])));
        var settings = await Http.GetFromJsonAsync<DynamicPlaylistSettingsDto>($"{P}/{id}/dynamic");
        // The seed's label joins the artist and the title with an em dash.
        Assert.Equal(("Late", 3, "Nocturne Trio — Night Drive"), (settings!.Name, settings.ResultLimit, settings.Seeds.Single().DisplayLabel));
        Assert.Equal(["Blue Hour"], await GenerateAsync(id));

        // Removing a track from a dynamic playlist records an exclusion, so the next run leaves
        // Blue Hour out and comes back empty.
        await Http.DeleteAsync($"{P}/{id}/tracks/{server.Ids["Blue Hour"]}");
        Assert.Equal(1, await ExclusionsAsync(id));
        Assert.Empty(await GenerateAsync(id));
        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"{P}/{id}/exclusions")).StatusCode);
        Assert.Equal(0, await ExclusionsAsync(id));
        Assert.Equal(["Blue Hour"], await GenerateAsync(id));

        // PUT replaces the name and the seeds together.
        await Http.PutAsJsonAsync($"{P}/{id}/dynamic", Dynamic("Bright", false, new DynamicPlaylistSeedDto("genre", "Rock", null)));
        settings = await Http.GetFromJsonAsync<DynamicPlaylistSettingsDto>($"{P}/{id}/dynamic");
        Assert.Equal(("Bright", "genre", "Rock"), (settings!.Name, settings.Seeds.Single().SeedType, settings.Seeds.Single().SeedValue));
        Assert.Equal(["Sunrise"], await GenerateAsync(id));

        var history = await Http.GetFromJsonAsync<List<PlaylistGenerationHistoryDto>>($"{P}/{id}/generation-history?limit=3");
        // The newest runs come first: Sunrise (1), Blue Hour after the clear (1), then the empty
        // run (0). A null count shows as -1.
        Assert.Equal([1, 1, 0], history!.Select(h => h.TrackCount ?? -1));
    }

    /// <summary>Points the AI settings of the library's database at <paramref name="provider"/>.</summary>
    private async Task SetAiProviderAsync(string provider, string url)
    {
        await using var db = await server.Db.CreateDbContextAsync();
        // ExecuteUpdateAsync rewrites every preferences row in the database without loading it.
        await db.UserPreferences.ExecuteUpdateAsync(s => s.SetProperty(p => p.SemanticTagProvider, provider)
            .SetProperty(p => p.OllamaBaseUrl, url).SetProperty(p => p.OllamaMetadataSuggestionModel, "stand-in"));
    }

    [Fact]
    public async Task Generated_ai_notes_come_from_the_provider_and_are_promoted_or_discarded()
    {
        // The local chat server listens on a free loopback port.
        await using var ai = AiChatServer.Build(["--urls", $"http://127.0.0.1:{RemoteServerHostTests.FreePort()}"]);
        await ai.StartAsync();
        await SetAiProviderAsync("ollama", ai.Urls.Single());
        int id;
        PlaylistGenerationHistoryDto run;
        try
        {
            id = await CreateDynamicAsync(Dynamic("Small Hours", true, new DynamicPlaylistSeedDto("genre", "Jazz", null)));
            await GenerateAsync(id);
            run = (await Http.GetFromJsonAsync<List<PlaylistGenerationHistoryDto>>($"{P}/{id}/generation-history"))!.Single();
        }
        finally
        {
            await SetAiProviderAsync("none", ai.Urls.Single());
        }
        Assert.Equal(("Generated", "ollama"), (run.AiCurationStatus, run.AiCurationProviderName));
        // The note names the playlist, its two Jazz tracks and the leading artist.
        Assert.StartsWith("Small Hours gathers 2 Jazz tracks, led by Nocturne Trio.", run.AiGeneratedDescription);

        // Promoting copies the generated note into the playlist's description.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.PostAsync($"{P}/{id}/curation/promote", null)).StatusCode);
        Assert.Equal(run.AiGeneratedDescription, (await Http.GetFromJsonAsync<PlaylistDetailDto>($"{P}/{id}"))!.Playlist.Description);

        // Once discarded, there is nothing left to promote over the user's own text.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"{P}/{id}/curation")).StatusCode);
        await Http.PatchAsJsonAsync($"{P}/{id}", new UpdatePlaylistDto(null, "mine"));
        await Http.PostAsync($"{P}/{id}/curation/promote", null);
        Assert.Equal("mine", (await Http.GetFromJsonAsync<PlaylistDetailDto>($"{P}/{id}"))!.Playlist.Description);
    }

    [Fact]
    public async Task A_playlist_exported_in_each_format_imports_back_in_its_order()
    {
        var id = await CreateAsync("Transfer", "Sunrise", "hum", "Night Drive");
        // Each PlaylistExportFormat value, lower-cased, is used as the route segment, and every
        // import must keep the exported order.
        foreach (var format in Enum.GetValues<PlaylistExportFormat>().Select(f => f.ToString().ToLowerInvariant()))
        {
            var content = await Http.GetStringAsync($"{P}/{id}/export/{format}");
            var response = await Http.PostAsJsonAsync($"{P}/import", new PlaylistTransferDto(format, "Back " + format, content));
            var imported = await response.Content.ReadFromJsonAsync<PlaylistDto>();
            Assert.Equal(("Back " + format, 3), (imported!.Name, imported.TrackCount));
            Assert.Equal(["Sunrise", "hum", "Night Drive"], await TitlesAsync(imported.Id));
        }
    }

    [Fact]
    public async Task Unknown_ids_blank_names_and_bad_formats_get_their_problem_codes()
    {
        var id = await CreateAsync("Errors", "Night Drive");
        // Compares the status together with the problem body's type.
        async Task Expect(Task<HttpResponseMessage> call, HttpStatusCode status, string type) =>
            Assert.Equal((status, type), await LibraryServer.ProblemAsync(await call));

        // The array starts every request before the loop awaits any of them. Besides the unknown
        // id 999999, asking for dynamic settings of a static playlist must also answer 404.
        foreach (var call in new[]
                 {
                     Http.GetAsync($"{P}/999999"), Http.PatchAsJsonAsync($"{P}/999999", new UpdatePlaylistDto("x", null)),
                     Http.DeleteAsync($"{P}/999999"), Http.PostAsJsonAsync($"{P}/999999/tracks", new AddPlaylistTracksDto([1])),
                     Http.DeleteAsync($"{P}/999999/tracks/1"), Http.GetAsync($"{P}/{id}/dynamic"),
                     Http.PutAsJsonAsync($"{P}/999999/dynamic", Dynamic("x", false)), Http.GetAsync($"{P}/999999/export/m3u"),
                 })
            await Expect(call, HttpStatusCode.NotFound, "not-found");

        // These cases are blank names, an export or import format the routes refuse, an import
        // line that is not a pelvazo track link, an unknown track id, a move past the end, a
        // history limit of 51, generating a static playlist, and dynamic settings with a missing
        // seed track, no seeds, no name or a track seed without an id.
        foreach (var call in new[]
                 {
                     Http.PostAsJsonAsync(P, new CreatePlaylistDto(" ", null)),
                     Http.PatchAsJsonAsync($"{P}/{id}", new UpdatePlaylistDto("", null)),
                     Http.PostAsJsonAsync($"{P}/import", new PlaylistTransferDto("m3u", " ", "pelvazo://track/1")),
                     Http.GetAsync($"{P}/{id}/export/xspf"),
                     Http.PostAsJsonAsync($"{P}/import", new PlaylistTransferDto("xspf", "x", "pelvazo://track/1")),
                     Http.PostAsJsonAsync($"{P}/import", new PlaylistTransferDto("m3u", "x", "/music/song.mp3")),
                     Http.PostAsJsonAsync($"{P}/{id}/tracks", new AddPlaylistTracksDto([999999])),
                     Http.PatchAsJsonAsync($"{P}/{id}/tracks/batch", new MovePlaylistTracksDto(Ids("Night Drive"), 2)),
                     Http.GetAsync($"{P}/{id}/generation-history?limit=51"),
                     Http.PostAsJsonAsync($"{P}/{id}/generate", new GeneratePlaylistDto()),
                     Http.PostAsJsonAsync($"{P}/dynamic", Dynamic("x", false, new DynamicPlaylistSeedDto("track", "gone", 999999))),
                     Http.PostAsJsonAsync($"{P}/dynamic", new { name = "x" }),
                     Http.PostAsJsonAsync($"{P}/dynamic", new { seeds = Array.Empty<object>() }),
                     Http.PostAsJsonAsync($"{P}/dynamic", Dynamic("x", false, new DynamicPlaylistSeedDto("track", "no id", null))),
                     Http.PutAsJsonAsync($"{P}/{id}/dynamic", Dynamic("  ", false, new DynamicPlaylistSeedDto("genre", "Jazz", null))),
                 })
            await Expect(call, HttpStatusCode.BadRequest, "bad-request");
    }
}
