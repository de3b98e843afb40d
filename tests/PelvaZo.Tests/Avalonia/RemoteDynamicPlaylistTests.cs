/*
 * Composes the desktop app in Remote mode against a running test library server, then drives the
 * dynamic playlist dialog's view model through a create and an edit. Each GeneratePlaylistCommand
 * run is awaited through the generation service's Completed event, which releases a semaphore. The
 * host's REST API is then queried to confirm the playlist's tracks and stored settings. Local
 * storage lives in a temporary directory that Dispose removes.
 */
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Tests.Client;
using PelvaZo.Tests.RemoteServer.Library;
using PelvaZo.UI.Avalonia;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.Tests.Avalonia;

/// <summary>The dynamic playlist dialog of the desktop app started in Remote mode against pelvazo-remote.</summary>
[Collection(nameof(LibraryServer))]
public sealed class RemoteDynamicPlaylistTests(LibraryServer server) : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-app-remote-");

    [Fact]
    public async Task The_dialog_creates_and_generates_the_hosts_playlist_then_reads_and_updates_its_settings()
    {
        var services = new ServiceCollection();
        // Registering with a pairing blob composes the remote client against the test server, with
        // local storage under the temporary directory.
        AppComposition.Register(services, new AppStorageProfile("Test", _root.FullName, _root.FullName, string.Empty),
            new PairingBlob(1, server.Http.BaseAddress!.ToString(), "vm", "desktop", server.Token, null));
        // Registered after composition, so this in-memory credential provider is the one resolved.
        services.AddSingleton<IApiCredentialProvider>(new MemoryCredentials());
        await using var app = services.BuildServiceProvider();
        await AppComposition.MigrateDatabaseAsync(app);
        var generated = new SemaphoreSlim(0);
        // Each finished generation releases the semaphore once, and each WaitAsync below consumes
        // one release.
        app.GetRequiredService<IPlaylistGenerationBackgroundService>().Completed += _ => generated.Release();
        // The seed comes from the host's library through the app's browse service.
        var seed = (await app.GetRequiredService<ILibraryBrowseService>().SearchTracksAsync("Night Drive")).First().Track;

        var generator = ActivatorUtilities.CreateInstance<PlaylistGeneratorViewModel>(app);
        await generator.LoadSuggestionsAsync();
        (generator.PlaylistName, generator.AiMatchingMode, generator.MinSimilarityThreshold) = ("Remote mix", "Off", 50);
        generator.AddTrackSeedCommand.Execute(new TrackViewModel(seed));
        await generator.GeneratePlaylistCommand.ExecuteAsync(null);
        Assert.True(await generated.WaitAsync(TimeSpan.FromSeconds(30)));
        var id = (await server.GetAsync<PagedResult<PlaylistDto>>("/api/v1/playlists?pageSize=500")).Items.Single(p => p.Name == "Remote mix").Id;
        // With matching Off and a threshold of 50, the host's playlist holds only Blue Hour.
        Assert.Equal(["Blue Hour"], (await server.GetAsync<PlaylistDetailDto>($"/api/v1/playlists/{id}")).Tracks.Select(t => t.Track.Title));

        // Passing the host playlist's id builds the view model for editing that playlist instead
        // of creating one.
        var editor = ActivatorUtilities.CreateInstance<PlaylistGeneratorViewModel>(app, id);
        await editor.LoadSuggestionsAsync();
        // Name, seed label and threshold are read back from the host.
        Assert.Equal(("Remote mix", "Night Drive — Nocturne Trio", 50), (editor.PlaylistName, editor.TrackSeeds.Single().DisplayLabel, editor.MinSimilarityThreshold));
        (editor.PlaylistName, editor.ResultLimit) = ("Remote mix 2", 7);
        await editor.GeneratePlaylistCommand.ExecuteAsync(null);
        Assert.True(await generated.WaitAsync(TimeSpan.FromSeconds(30)));
        var settings = await server.GetAsync<DynamicPlaylistSettingsDto>($"/api/v1/playlists/{id}/dynamic");
        // The host's stored settings show the new name and limit, and the seed is still the host's
        // Night Drive track id.
        Assert.Equal(("Remote mix 2", 7, server.Ids["Night Drive"]), (settings.Name, settings.ResultLimit, settings.Seeds.Single().SeedTrackId));
    }

    public void Dispose()
    {
        // The pool is cleared so no pooled connection keeps the database file open while the
        // directory is deleted.
        SqlitePool.Clear(Path.Combine(_root.FullName, "pelvazo.db"));
        _root.Delete(recursive: true);
    }
}
