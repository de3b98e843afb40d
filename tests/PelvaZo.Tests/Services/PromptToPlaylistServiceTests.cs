/*
 * Tests prompt-to-playlist end to end for each provider, using a local AiChatServer on a free
 * port. The host registers the desktop background tasks and the playlist services, and the
 * preferences point both Ollama and the OpenAI-compatible settings at that server, with the theory
 * argument choosing which provider is used. The prompt is turned into a dynamic configuration
 * limited to genres and moods in the library. Generation then runs in the background and raises
 * Completed. The stored playlist, its configuration, seeds and tracks are then compared with the
 * four library tracks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Hosting;
using PelvaZo.Remote.Client;
using PelvaZo.Services.Connectivity;
using PelvaZo.Services.Playlists;
using PelvaZo.Stubs.AiChat;
using PelvaZo.Tests.Client;
using PelvaZo.Tests.RemoteServer;

namespace PelvaZo.Tests.Services;

public class PromptToPlaylistServiceTests
{
    /// <summary>
    /// The desktop's prompt-to-playlist with the providers Hosting registers, the configured one
    /// pointed at the stand-in server, through to the generated playlist.
    /// </summary>
    [Theory]
    [InlineData("ollama")]
    [InlineData("openai-compatible")]
    public async Task A_prompt_becomes_a_dynamic_playlist_within_the_library_vocabulary_and_is_generated(string provider)
    {
        // The server listens on a free local port, and its single URL is written into the
        // preferences below.
        await using var ai = AiChatServer.Build(["--urls", $"http://127.0.0.1:{RemoteServerHostTests.FreePort()}"]);
        await ai.StartAsync();
        await using var host = await ServicesHost.CreateAsync(s => s.AddDesktopBackgroundTasks()
            .AddSingleton<IApiCredentialProvider, MemoryCredentials>().AddSingleton<IConnectivityService, ConnectivityService>()
            .AddSingleton<IPlaylistService, PlaylistService>()
            .AddSingleton<IPlaylistGenerationBackgroundService, RemotePlaylistGenerationBackgroundService>()
            .AddSingleton<IPromptToPlaylistService, PromptToPlaylistService>());
        // Only Blue Hour and Still Water are calm 1990s jazz. Late Set is Melancholic and Low Sun
        // is Rock, so both must be left out.
        await host.AddTrackAsync("Nocturne Trio", "Blue Hour", 1994, ["Jazz"], ["Calm"]);
        await host.AddTrackAsync("Nocturne Trio", "Late Set", 1996, ["Jazz"], ["Melancholic"]);
        await host.AddTrackAsync("Harbor Lights", "Still Water", 1998, ["Jazz"], ["Calm"]);
        await host.AddTrackAsync("Grit Ridge", "Low Sun", 1992, ["Rock"], ["Calm"]);
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            // Adds a preferences row when none exists yet, so the assignments below always have a
            // row to update.
            var prefs = await db.UserPreferences.FirstOrDefaultAsync() ?? db.UserPreferences.Add(new UserPreferences()).Entity;
            (prefs.SemanticTagProvider, prefs.OllamaBaseUrl, prefs.OllamaMetadataSuggestionModel) = (provider, ai.Urls.Single(), "stand-in");
            (prefs.OpenAiCompatibleBaseUrl, prefs.OpenAiCompatibleModel) = (ai.Urls.Single() + "/v1", "stand-in");
            await db.SaveChangesAsync();
        }
        var generated = new TaskCompletionSource<PlaylistGenerationCompleted>();
        // TrySetResult tolerates a second Completed event, where SetResult would throw.
        host.Get<IPlaylistGenerationBackgroundService>().Completed += c => generated.TrySetResult(c);

        var result = await host.Get<IPromptToPlaylistService>().CreateFromPromptAsync("only calm 90s jazz like Nocturne Trio, no rock or polka");

        // Generated here means a playlist was created and handed to background generation, which
        // finishes separately below.
        Assert.Equal((PromptToPlaylistStatus.Generated, provider), (result.Status, result.ProviderName));
        Assert.True((await generated.Task.WaitAsync(TimeSpan.FromSeconds(30))).Succeeded);
        var playlist = (await host.Get<IPlaylistService>().GetPlaylistByIdAsync(result.PlaylistId!.Value))!;
        var config = playlist.DynamicConfig!;
        // "90s" becomes 1990 to 1999. Polka does not appear, so only Rock, which exists in the
        // library, ends up excluded.
        Assert.Equal(("Jazz", "Calm", "Rock", 1990, 1999), (config.RequiredGenres, config.RequiredMoods, config.ExcludedGenres, config.EraStartYear, config.EraEndYear));
        Assert.Equal(["artist:Nocturne Trio", "genre:Jazz", "mood:Calm"], config.Seeds.Select(s => $"{s.SeedType}:{s.SeedValue}").Order());
        // The generated tracks are exactly the two calm jazz tracks from 1994 and 1998.
        Assert.Equal(["Blue Hour", "Still Water"], playlist.Tracks.Select(t => t.Track!.Title).Order());
    }
}
