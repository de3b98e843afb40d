using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Contracts;
using PelvaZo.Tests.Client;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;
using static PelvaZo.Tests.Avalonia.HeadlessApp;
using SeedItemViewModel = PelvaZo.UI.Avalonia.ViewModels.SeedItemViewModel;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// The playlist editor's Start Over, the dynamic playlist dialog (its seed chips, the older host's
/// notice and AI matching through the AI stand-in) and the similar-artist cards of the artist and
/// album details, on the app as it is composed.
/// </summary>
[Collection(nameof(HeadlessApp))]
public sealed class PlaylistScreensAndDetailsTests : IAsyncLifetime
{
    private readonly HeadlessApp _app = new();

    /// <summary>
    /// The app is started on the UI thread; DisposeAsync releases it after each test.
    /// </summary>
    public Task InitializeAsync() => OnUiThread(_app.StartAsync);

    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    [Fact]
    public Task Start_Over_ends_the_playlists_session_and_opens_a_new_one_with_nothing_played() => OnUiThread(async () =>
    {
        var tracks = await _app.AddTracksAsync(new Track { Title = "One" }, new Track { Title = "Two" });
        var playlist = await Get<IPlaylistService>().CreatePlaylistAsync("Road");
        await Get<IPlaylistService>().AddTracksAsync(playlist.Id, tracks.Select(t => t.Id));
        var sessions = Get<IPlaylistSessionService>();
        var before = await sessions.GetOrCreateActiveSessionAsync(playlist.Id);
        // Marks the first track as played in the session that exists before Start Over.
        await sessions.RecordTrackPlayedAsync(before.Id, tracks[0].Id);

        var editor = Get<PlaylistEditorViewModel>();
        editor.LoadPlaylist(playlist);
        // The editor is only loaded with the playlist, not shown, so this exercises the command on
        // its own.
        await editor.StartOverCommand.ExecuteAsync(null);

        var after = await sessions.GetOrCreateActiveSessionAsync(playlist.Id);
        Assert.NotEqual(before.Id, after.Id);
        // Start Over leaves the old session no longer reporting the track as played, and the new
        // session starts with nothing played.
        Assert.False(await sessions.IsTrackPlayedInSessionAsync(before.Id, tracks[0].Id));
        Assert.False(await sessions.IsTrackPlayedInSessionAsync(after.Id, tracks[0].Id));
    });

    [Fact]
    public Task A_track_seed_shows_as_a_chip_whose_cross_removes_it() => OnUiThread(async () =>
    {
        var track = (await _app.AddTracksAsync(new Track { Title = "Morning Road", Artist = "Alpha Band" }))[0];
        // A fresh generator view model from the container, set as the dialog's DataContext so the
        // dialog's bindings reach it.
        var generator = ActivatorUtilities.CreateInstance<PlaylistGeneratorViewModel>(_app.Services);
        var dialog = new PlaylistGeneratorDialog { DataContext = generator };
        dialog.Show();
        generator.AddTrackSeedCommand.Execute(new TrackViewModel(track));
        var tabs = dialog.GetVisualDescendants().OfType<TabControl>().First();
        // Selects the Tracks tab and then runs jobs and layout so that tab's content is realized
        // before it is searched.
        tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(t => Equals(t.Header, "Tracks"));
        Dispatcher.UIThread.RunJobs();
        dialog.UpdateLayout();

        // Single works because exactly one track seed, and therefore one cross button, exists.
        var remove = ((Control)tabs.SelectedContent!).GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "✕"));
        // The chip's label joins the title and the artist with an em dash.
        Assert.Equal("Morning Road — Alpha Band", ((SeedItemViewModel)remove.DataContext!).DisplayLabel);
        remove.Command!.Execute(remove.CommandParameter);
        Assert.Empty(generator.TrackSeeds);
        dialog.Close();
    });

    [Fact]
    public Task A_library_host_without_the_tag_constraints_feature_gets_the_filter_notice() => OnUiThread(async () =>
    {
        // Every request to this handler returns server info whose feature list holds only the
        // tag-constraints name with a suffix, so the host appears to lack that feature.
        var olderHost = new RecordingHandler(_ => RecordingHandler.Json(
            new ServerInfoDto("1.0", [ServerFeatures.PlaylistTagConstraints + "-not"], "/hub/v1", "None", "Old host")));
        // The handler's client is passed in as an extra constructor argument, so
        // LoadSuggestionsAsync queries the fake host.
        var generator = ActivatorUtilities.CreateInstance<PlaylistGeneratorViewModel>(_app.Services, olderHost.Client());

        await generator.LoadSuggestionsAsync();

        Assert.Equal(HostTagFilterSupport.Notice, generator.HostFilterNotice);
    });

    [Fact]
    public Task AI_matching_Assist_admits_a_track_whose_style_the_AI_stand_in_names_after_the_seeds() => OnUiThread(async () =>
    {
        await using var ai = await _app.StartAiStandInAsync();
        static Track Tagged(string title, string artist, string genre) =>
            new() { Title = title, Artist = artist, Genres = [new TrackGenre { Genre = genre, Confidence = 100 }] };
        // Only Morning Road is kept and used as the seed; the other three are candidates from
        // rock, garage rock and jazz.
        var seed = (await _app.AddTracksAsync(Tagged("Morning Road", "Alpha Band", "Rock"), Tagged("Evening Road", "Alpha Band", "Rock"),
            Tagged("Loud Basement", "Gamma Garage", "Garage Rock"), Tagged("Late Set", "Delta Trio", "Jazz")))[0];

        var generator = ActivatorUtilities.CreateInstance<PlaylistGeneratorViewModel>(_app.Services);
        generator.PlaylistName = "Rock AI";
        generator.AddTrackSeedCommand.Execute(new TrackViewModel(seed));
        await generator.GeneratePlaylistCommand.ExecuteAsync(null);

        var playlists = Get<IPlaylistService>();
        var playlist = (await playlists.GetAllPlaylistsAsync()).Single(p => p.Name == "Rock AI");
        List<string> titles = [];
        // Generation completes in the background, so the test polls every 100 ms for up to about
        // 10 seconds until two tracks are present.
        for (var wait = 0; wait < 100 && titles.Count < 2; wait++)
        {
            await Task.Delay(100);
            titles = (await playlists.GetPlaylistTracksAsync(playlist.Id)).Select(e => e.Track.Title!).ToList();
        }
        // The same-artist rock track and the garage rock track are admitted, while the jazz track
        // and the seed itself are left out.
        Assert.Equal(["Evening Road", "Loud Basement"], titles.Order());
    });

    [Fact]
    public Task Artist_details_list_the_similar_artists_with_their_fraction_and_menus_that_reach_the_view_model() => OnUiThread(async () =>
    {
        await AddSimilarArtistsAsync();
        var artist = ActivatorUtilities.CreateInstance<ArtistDetailsViewModel>(_app.Services, "Alpha Band");
        var dialog = new ArtistDetailsDialog(artist);
        dialog.Show();
        Assert.True(await WaitForAsync(() => !artist.IsLoading));
        // The cache score of 86 on its 0 to 100 scale shows as 0.86, compared to three decimal
        // places.
        Assert.Equal(0.86, Assert.Single(artist.SimilarArtists).AverageSimilarity, 3);

        var queue = OpenCardMenuItem(dialog, "+ Add to Queue");
        // The menu item must be bound to the view model's command and enabled, not just present.
        Assert.Same(artist.QueueSampleTrackCommand, queue.Command);
        Assert.True(queue.IsEnabled);
        dialog.Close();
    });

    [Fact]
    public Task Album_details_of_an_album_with_a_similar_artist_open_with_menus_that_reach_the_view_model() => OnUiThread(async () =>
    {
        await AddSimilarArtistsAsync();
        var album = ActivatorUtilities.CreateInstance<AlbumDetailsViewModel>(_app.Services, "First Light", "Alpha Band");
        var dialog = new AlbumDetailsDialog(album);
        dialog.Show();
        Assert.True(await WaitForAsync(() => !album.IsLoading));

        var playNext = OpenCardMenuItem(dialog, "⏭ Play Next");
        Assert.Same(album.PlayNextSampleTrackCommand, playNext.Command);
        Assert.True(playNext.IsEnabled);
        dialog.Close();
    });

    /// <summary>Alpha Band's track and Beta Group's, 86 apart on the similarity cache's 0-100 scale.</summary>
    private async Task AddSimilarArtistsAsync()
    {
        // Adds one track each for two artists with distinct albums, so each artist has exactly one
        // similar artist.
        var tracks = await _app.AddTracksAsync(
            new Track { Title = "Morning Road", Artist = "Alpha Band", AlbumArtist = "Alpha Band", Album = "First Light" },
            new Track { Title = "Open Skies", Artist = "Beta Group", AlbumArtist = "Beta Group", Album = "Second Wind" });
        await using var db = await Get<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();
        // A single cached pair linking the two tracks with an overall score of 86.
        db.SongSimilarityCache.Add(new SongSimilarityCache
        {
            CacheVersion = 4, ComputedAt = DateTime.UtcNow, TrackAId = tracks[0].Id, TrackBId = tracks[1].Id, OverallSimilarityScore = 86,
        });
        await db.SaveChangesAsync();
    }

    /// <summary>Opens the context menu of the dialog's one similar-artist card and gives the named item.</summary>
    private static MenuItem OpenCardMenuItem(Window dialog, string header)
    {
        // Runs UI jobs and layout so that the dialog's loaded content, including the card, is in
        // the visual tree.
        Dispatcher.UIThread.RunJobs();
        dialog.UpdateLayout();
        // Single fails unless the dialog shows exactly one similar-artist card with a context
        // menu.
        var card = dialog.GetVisualDescendants().OfType<Border>().Single(b => b.DataContext is SimilarArtistRecommendation && b.ContextMenu is not null);
        // Opening the menu makes its items available so they can be inspected; the menu is closed
        // again before the item is returned for the caller's checks.
        card.ContextMenu!.Open(card);
        Dispatcher.UIThread.RunJobs();
        var item = card.ContextMenu.Items.OfType<MenuItem>().Single(i => Equals(i.Header, header));
        card.ContextMenu.Close();
        return item;
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
