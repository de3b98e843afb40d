using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.RemoteServer.Playlists;

/// <summary>Each group of PlaylistsController's routes, called on a running pelvazo-remote.</summary>
public sealed class PlaylistRoutesTests(PlaylistServerFixture server) : IClassFixture<PlaylistServerFixture>
{
    private HttpClient Http => server.Http;

    private int[] Ids(params string[] titles) => titles.Select(title => server.Tracks[title]).ToArray();

    private async Task<int> CreateAsync(string name, params string[] titles)
    {
        var created = await (await Http.PostAsJsonAsync("playlists", new CreatePlaylistDto(name, null))).Content.ReadFromJsonAsync<PlaylistDto>();
        if (titles.Length > 0)
            (await Http.PostAsJsonAsync($"playlists/{created!.Id}/tracks", new AddPlaylistTracksDto(Ids(titles)))).EnsureSuccessStatusCode();
        return created!.Id;
    }

    private async Task<string[]> TitlesAsync(int id) =>
        (await Http.GetFromJsonAsync<PlaylistDetailDto>($"playlists/{id}"))!.Tracks.OrderBy(t => t.Position).Select(t => t.Track.Title).ToArray();

    private static DynamicPlaylistSettingsDto Dynamic(string name, bool aiNotes, params DynamicPlaylistSeedDto[] seeds) =>
        new(0, name, 3, 50, false, false, aiNotes, null, null, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0,
            null, null, null, null, null, null, null, seeds, "Off");

    private async Task<int> CreateDynamicAsync(DynamicPlaylistSettingsDto settings) =>
        (await (await Http.PostAsJsonAsync("playlists/dynamic", settings)).Content.ReadFromJsonAsync<DynamicPlaylistSettingsDto>())!.PlaylistId;

    private async Task<int> ExclusionsAsync(int id) => (await Http.GetFromJsonAsync<ExcludedTrackCountDto>($"playlists/{id}/exclusions"))!.Count;

    [Fact]
    public async Task Playlists_are_created_listed_renamed_and_deleted_and_each_change_reaches_the_hub()
    {
        var changes = new ConcurrentQueue<PlaylistChangedDto>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(Http.BaseAddress!, "/hub/v1"), o => o.AccessTokenProvider = () => Task.FromResult<string?>(server.Token)).Build();
        hub.On<PlaylistChangedDto>(HubMethods.PlaylistChanged, changes.Enqueue);
        await hub.StartAsync();

        var response = await Http.PostAsJsonAsync("playlists", new CreatePlaylistDto("  Road Trip ", "for the car"));
        var id = (await response.Content.ReadFromJsonAsync<PlaylistDto>())!.Id;
        Assert.Equal((HttpStatusCode.Created, $"/api/v1/playlists/{id}"), (response.StatusCode, response.Headers.Location?.ToString()));
        var page = await Http.GetFromJsonAsync<PagedResult<PlaylistDto>>("playlists?pageSize=500");
        Assert.Contains(page!.Items, p => p.Id == id && p.Name == "Road Trip" && p.PlaylistType == "static");

        await Http.PatchAsJsonAsync($"playlists/{id}", new UpdatePlaylistDto("Coast Road", null));
        await Http.PatchAsJsonAsync($"playlists/{id}", new UpdatePlaylistDto(null, "windows down"));
        var detail = (await Http.GetFromJsonAsync<PlaylistDetailDto>($"playlists/{id}"))!.Playlist;
        Assert.Equal(("Coast Road", "windows down"), (detail.Name, detail.Description));

        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"playlists/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"playlists/{id}")).StatusCode);
        for (var wait = 0; wait < 50 && changes.Count(c => c.PlaylistId == id) < 4; wait++)
            await Task.Delay(100);
        Assert.Equal(["created", "updated", "updated", "deleted"], changes.Where(c => c.PlaylistId == id).Select(c => c.ChangeKind));
    }

    [Fact]
    public async Task Tracks_are_added_once_removed_and_reordered_one_at_a_time_or_as_a_selection()
    {
        var id = await CreateAsync("Order", "Night Drive", "Glass City", "Pulse Line", "Slow Tide");
        await Http.PostAsJsonAsync($"playlists/{id}/tracks", new AddPlaylistTracksDto(Ids("Glass City", "Delta Road")));
        Assert.Equal(["Night Drive", "Glass City", "Pulse Line", "Slow Tide", "Delta Road"], await TitlesAsync(id));

        await Http.PatchAsJsonAsync($"playlists/{id}/tracks/{server.Tracks["Pulse Line"]}", new MovePlaylistTrackDto(0));
        Assert.Equal(["Pulse Line", "Night Drive", "Glass City", "Slow Tide", "Delta Road"], await TitlesAsync(id));
        await Http.PatchAsJsonAsync($"playlists/{id}/tracks/batch", new MovePlaylistTracksDto(Ids("Night Drive", "Slow Tide"), 1));
        Assert.Equal(["Pulse Line", "Glass City", "Night Drive", "Delta Road", "Slow Tide"], await TitlesAsync(id));
        // A selection already at the top stays where it is.
        await Http.PatchAsJsonAsync($"playlists/{id}/tracks/batch", new MovePlaylistTracksDto(Ids("Pulse Line", "Glass City"), -1));
        Assert.Equal(["Pulse Line", "Glass City", "Night Drive", "Delta Road", "Slow Tide"], await TitlesAsync(id));

        await Http.DeleteAsync($"playlists/{id}/tracks/{server.Tracks["Glass City"]}");
        await Http.PostAsJsonAsync($"playlists/{id}/tracks/batch/remove", new PlaylistTrackBatchDto(Ids("Pulse Line", "Slow Tide")));
        var tracks = (await Http.GetFromJsonAsync<PlaylistDetailDto>($"playlists/{id}"))!.Tracks;
        Assert.Equal([(0, "Night Drive"), (1, "Delta Road")], tracks.Select(t => (t.Position, t.Track.Title)));
        // Only a dynamic playlist remembers what was taken out of it.
        Assert.Equal(0, await ExclusionsAsync(id));
    }

    [Fact]
    public async Task Dynamic_playlists_keep_their_seeds_and_settings_generate_from_them_and_leave_out_removed_tracks()
    {
        var id = await CreateDynamicAsync(Dynamic("Synth", false, new DynamicPlaylistSeedDto("track", "Night Drive", server.Tracks["Night Drive"])));
        var settings = await Http.GetFromJsonAsync<DynamicPlaylistSettingsDto>($"playlists/{id}/dynamic");
        Assert.Equal(("Synth", 3, "Aurora Lane — Night Drive"), (settings!.Name, settings.ResultLimit, settings.Seeds.Single().DisplayLabel));

        Assert.Equal(HttpStatusCode.NoContent, (await Http.PostAsJsonAsync($"playlists/{id}/generate", new GeneratePlaylistDto())).StatusCode);
        Assert.Equal(["Glass City", "Pulse Line", "Slow Tide"], (await TitlesAsync(id)).Order());

        await Http.DeleteAsync($"playlists/{id}/tracks/{server.Tracks["Slow Tide"]}");
        Assert.Equal(1, await ExclusionsAsync(id));
        await Http.PostAsJsonAsync($"playlists/{id}/generate", new GeneratePlaylistDto());
        Assert.DoesNotContain("Slow Tide", await TitlesAsync(id));
        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"playlists/{id}/exclusions")).StatusCode);
        Assert.Equal(0, await ExclusionsAsync(id));
        await Http.PostAsJsonAsync($"playlists/{id}/generate", new GeneratePlaylistDto());
        Assert.Contains("Slow Tide", await TitlesAsync(id));

        await Http.PutAsJsonAsync($"playlists/{id}/dynamic", Dynamic("Blue", false, new DynamicPlaylistSeedDto("genre", "Blues", null)));
        settings = await Http.GetFromJsonAsync<DynamicPlaylistSettingsDto>($"playlists/{id}/dynamic");
        Assert.Equal(("Blue", "genre", "Blues"), (settings!.Name, settings.Seeds.Single().SeedType, settings.Seeds.Single().SeedValue));
        await Http.PostAsJsonAsync($"playlists/{id}/generate", new GeneratePlaylistDto());
        Assert.Equal(["Delta Road"], await TitlesAsync(id));

        var history = await Http.GetFromJsonAsync<List<PlaylistGenerationHistoryDto>>($"playlists/{id}/generation-history?limit=2");
        Assert.Equal([1, 3], history!.Select(h => h.TrackCount ?? 0));
    }

    [Fact]
    public async Task Generated_ai_notes_come_from_the_provider_and_are_promoted_or_discarded()
    {
        var id = await CreateDynamicAsync(Dynamic("Neon Evening", true, new DynamicPlaylistSeedDto("genre", "Synthpop", null)));
        await Http.PostAsJsonAsync($"playlists/{id}/generate", new GeneratePlaylistDto());
        var run = (await Http.GetFromJsonAsync<List<PlaylistGenerationHistoryDto>>($"playlists/{id}/generation-history"))!.Single();
        Assert.Equal(("Generated", "ollama"), (run.AiCurationStatus, run.AiCurationProviderName));
        Assert.StartsWith("Neon Evening gathers 3 Synthpop tracks", run.AiGeneratedDescription);

        Assert.Equal(HttpStatusCode.NoContent, (await Http.PostAsync($"playlists/{id}/curation/promote", null)).StatusCode);
        Assert.Equal(run.AiGeneratedDescription, (await Http.GetFromJsonAsync<PlaylistDetailDto>($"playlists/{id}"))!.Playlist.Description);

        // Once discarded, there is nothing left to promote over the user's own text.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"playlists/{id}/curation")).StatusCode);
        await Http.PatchAsJsonAsync($"playlists/{id}", new UpdatePlaylistDto(null, "mine"));
        await Http.PostAsync($"playlists/{id}/curation/promote", null);
        Assert.Equal("mine", (await Http.GetFromJsonAsync<PlaylistDetailDto>($"playlists/{id}"))!.Playlist.Description);
    }

    [Fact]
    public async Task A_playlist_exported_in_each_format_imports_back_in_its_order()
    {
        var id = await CreateAsync("Transfer", "Slow Tide", "Night Drive", "Delta Road");
        foreach (var format in Enum.GetValues<PlaylistExportFormat>().Select(f => f.ToString().ToLowerInvariant()))
        {
            var content = await Http.GetStringAsync($"playlists/{id}/export/{format}");
            var response = await Http.PostAsJsonAsync("playlists/import", new PlaylistTransferDto(format, "Back " + format, content));
            var imported = await response.Content.ReadFromJsonAsync<PlaylistDto>();
            Assert.Equal("Back " + format, imported!.Name);
            Assert.Equal(["Slow Tide", "Night Drive", "Delta Road"], await TitlesAsync(imported.Id));
        }
    }

    [Fact]
    public async Task Unknown_ids_blank_names_and_bad_formats_get_their_problem_codes()
    {
        var id = await CreateAsync("Errors", "Night Drive");
        async Task Expect(Task<HttpResponseMessage> call, HttpStatusCode status, string type)
        {
            var response = await call;
            var problem = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            Assert.Equal((status, type), (response.StatusCode, problem.GetProperty("type").GetString()));
        }

        foreach (var call in new[]
                 {
                     Http.GetAsync("playlists/999999"), Http.PatchAsJsonAsync("playlists/999999", new UpdatePlaylistDto("x", null)),
                     Http.DeleteAsync("playlists/999999"), Http.PostAsJsonAsync("playlists/999999/tracks", new AddPlaylistTracksDto([1])),
                     Http.DeleteAsync("playlists/999999/tracks/1"), Http.GetAsync($"playlists/{id}/dynamic"),
                     Http.PutAsJsonAsync("playlists/999999/dynamic", Dynamic("x", false)), Http.GetAsync("playlists/999999/export/m3u"),
                 })
            await Expect(call, HttpStatusCode.NotFound, "not-found");

        foreach (var call in new[]
                 {
                     Http.PostAsJsonAsync("playlists", new CreatePlaylistDto(" ", null)),
                     Http.PatchAsJsonAsync($"playlists/{id}", new UpdatePlaylistDto("", null)),
                     Http.PostAsJsonAsync("playlists/import", new PlaylistTransferDto("m3u", " ", "pelvazo://track/1")),
                     Http.GetAsync($"playlists/{id}/export/xspf"),
                     Http.PostAsJsonAsync("playlists/import", new PlaylistTransferDto("xspf", "x", "pelvazo://track/1")),
                     Http.PostAsJsonAsync("playlists/import", new PlaylistTransferDto("m3u", "x", "/music/song.mp3")),
                     Http.PostAsJsonAsync($"playlists/{id}/tracks", new AddPlaylistTracksDto([999999])),
                     Http.PatchAsJsonAsync($"playlists/{id}/tracks/batch", new MovePlaylistTracksDto(Ids("Night Drive"), 2)),
                     Http.GetAsync($"playlists/{id}/generation-history?limit=51"),
                     Http.PostAsJsonAsync($"playlists/{id}/generate", new GeneratePlaylistDto()),
                     Http.PostAsJsonAsync("playlists/dynamic", Dynamic("x", false, new DynamicPlaylistSeedDto("track", "gone", 999999))),
                 })
            await Expect(call, HttpStatusCode.BadRequest, "bad-request");
    }
}
