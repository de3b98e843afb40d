/*
 * Drives the composed desktop app's main window headlessly to check the playlist editor's learning
 * panels from start to finish. Each test seeds tracks and a dynamic playlist through the app's own
 * services and opens the editor with the main view model's command. It then runs a refresh command
 * and reviews cards by finding their buttons in the visual tree with Press. Results are checked on
 * the editor view model and in the database through a fresh context from Db. All work runs on the
 * UI thread through OnUiThread, and the window must be shown in InitializeAsync before Press can
 * find any card.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;
using static PelvaZo.Tests.Avalonia.HeadlessApp;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// The playlist editor's notes panel in the main window of the app as it is composed: learned
/// weight suggestions from a dynamic playlist's plays and skips, and library expansion
/// recommendations from the similarity cache and the AI stand-in's discovery, each reviewed
/// through its card's buttons.
/// </summary>
[Collection(nameof(HeadlessApp))]
public sealed class PlaylistEditorLearningTests : IAsyncLifetime
{
    /// <summary>
    /// One app per test instance, so each test gets its own services and database; it is disposed
    /// in DisposeAsync.
    /// </summary>
    private readonly HeadlessApp _app = new();
    private MainWindow _window = null!;

    /// <summary>
    /// Starts the app and shows the container's MainWindow on the UI thread; Press and
    /// OpenEditorAsync both depend on this window being shown and laid out.
    /// </summary>
    public Task InitializeAsync() => OnUiThread(async () =>
    {
        await _app.StartAsync();
        _window = _app.Services.GetRequiredService<MainWindow>();
        _window.Show();
    });

    [Fact]
    public Task Plays_and_skips_give_weight_suggestions_that_Apply_writes_to_the_playlist_and_Reject_leaves() => OnUiThread(async () =>
    {
        var tracks = await _app.AddTracksAsync(Tagged("Blue One", "Ann", "Jazz", 1961), Tagged("Blue Two", "Ann", "Jazz", 1962),
            Tagged("Blue Three", "Bo", "Jazz", 1960), Tagged("Loud One", "Cy", "Rock", 2004), Tagged("Loud Two", "Cy", "Rock", 2006));
        var playlistId = await AddDynamicPlaylistAsync("Late Jazz", tracks);
        var editor = await OpenEditorAsync(playlistId);
        var plays = _app.Services.GetRequiredService<IPlayEventService>();
        var startedAt = DateTime.UtcNow.AddHours(-1);
        // Each call moves startedAt one minute later, so the plays start an hour ago in strictly
        // increasing order; a skip passes completed false and the following flag true.
        Task Play(Track track, bool completed) =>
            plays.RecordAsync(track.Id, playlistId, startedAt = startedAt.AddMinutes(1), 60_000, completed, !completed, true);

        // One completed play and one skip are too few to learn from.
        await Play(tracks[0], true);
        await Play(tracks[3], false);
        await editor.RefreshLearnedPreferencesCommand.ExecuteAsync(null);
        Assert.False(editor.HasPendingLearnedPreferences);
        Assert.StartsWith("No new suggestions", editor.LearnedPreferenceStatusMessage);

        // Second round: the three Jazz tracks from 1960 to 1962 each complete once more, and Rock
        // 2006 is skipped. That makes four Jazz completions and two Rock skips in total, enough
        // for suggestions on genre and era.
        foreach (var track in tracks[..3])
            await Play(track, true);
        await Play(tracks[4], false);
        await editor.RefreshLearnedPreferencesCommand.ExecuteAsync(null);
        // Assert.Single also proves that no dimension is suggested twice.
        var genre = Assert.Single(editor.LearnedPreferences, p => p.DimensionName == "genre");
        var era = Assert.Single(editor.LearnedPreferences, p => p.DimensionName == "era");
        Assert.True(genre.SuggestedWeight > genre.CurrentWeight);

        // Buttons are found on the rendered cards rather than by calling the view model, so the
        // card templates' bindings are tested too.
        await Press("Apply Suggestion", genre.Id);
        await Press("Reject", era.Id);
        // Both reviewed suggestions leave the pending list at once, without a refresh.
        Assert.DoesNotContain(editor.LearnedPreferences, p => p.Id == genre.Id || p.Id == era.Id);
        // Without further listening a reviewed dimension is not suggested again.
        await editor.RefreshLearnedPreferencesCommand.ExecuteAsync(null);
        Assert.DoesNotContain(editor.LearnedPreferences, p => p.DimensionName is "genre" or "era");
        await using var db = await Db();
        var config = await db.DynamicPlaylistConfigs.SingleAsync(c => c.PlaylistId == playlistId);
        // Apply writes the suggested genre weight into the playlist's config, while Reject leaves
        // the era weight at the value the suggestion started from.
        Assert.Equal((genre.SuggestedWeight, era.CurrentWeight), (config.WeightGenre, config.WeightEra));
        // OrderBy on a bool puts false first, so the genre row comes before the era row, which
        // fixes the expected order approved, rejected.
        Assert.Equal(["approved", "rejected"], await db.LearnedPlaylistPreferences
            .Where(p => p.Id == genre.Id || p.Id == era.Id).OrderBy(p => p.DimensionName == "era").Select(p => p.ReviewStatus).ToListAsync());
    });

    [Fact]
    public Task Library_expansion_stores_similar_and_discovered_recommendations_that_Save_and_Dismiss_mark() => OnUiThread(async () =>
    {
        var tracks = await _app.AddTracksAsync(Tagged("Blue One", "Ann", "Jazz", 1961), Tagged("Blue Two", "Ann", "Jazz", 1962),
            Tagged("Night Walk", "Bo", "Jazz", 1963, "Night"));
        var playlistId = await AddDynamicPlaylistAsync("Late Jazz", tracks[..2]);
        // Similarity is computed only for Blue One. The only track outside the playlist is Night
        // Walk by Bo on album Night, which is what yields the album Night and artist Bo
        // recommendations.
        await _app.Services.GetRequiredService<ISimilarityWarmupService>().ComputeSimilarityForTrackAsync(tracks[0].Id);
        var editor = await OpenEditorAsync(playlistId);

        // With no AI provider configured the library's similarity alone answers, and says so.
        await editor.RefreshLibraryExpansionRecommendationsCommand.ExecuteAsync(null);
        // The refresh finishes in the background, so the test polls until results are pending and
        // the generation flag has cleared.
        Assert.True(await WaitForAsync(() => editor.HasPendingLibraryExpansionRecommendations && !editor.IsLibraryExpansionGenerationRunning));
        Assert.Contains("no AI provider is configured", editor.LibraryExpansionStatusMessage);
        Assert.Equal(["album Night", "artist Bo"], Shown(editor, external: false));

        await using var ai = await _app.StartAiStandInAsync();
        await editor.RefreshLibraryExpansionRecommendationsCommand.ExecuteAsync(null);
        Assert.True(await WaitForAsync(() => editor.PendingLibraryExpansionRecommendationsView.Count == 4 && !editor.IsLibraryExpansionGenerationRunning));
        Assert.Equal(["album Eastern Sounds", "artist Alice Coltrane"], Shown(editor, external: true));
        Assert.Equal(["album Night", "artist Bo"], Shown(editor, external: false));

        var discovered = editor.PendingLibraryExpansionRecommendationsView.Single(r => r.ArtistName == "Alice Coltrane");
        // Bo appears as both an album and an artist recommendation, so the type filter is needed
        // for Single to match.
        var similar = editor.PendingLibraryExpansionRecommendationsView.Single(r => r.ArtistName == "Bo" && r.RecommendationType == "artist");
        await Press("Add to Watchlist", discovered.Id);
        await Press("Dismiss", similar.Id);
        // Four pending minus the two reviewed leaves two.
        Assert.Equal(2, editor.PendingLibraryExpansionRecommendationsView.Count);
        Assert.Equal("Recently reviewed: 1 on the watchlist, 1 dismissed.", editor.LibraryExpansionSummary);
        await using var db = await Db();
        // Ordering by status text puts dismissed before saved; Add to Watchlist is what stores
        // saved.
        Assert.Equal(["dismissed", "saved"], await db.LibraryExpansionRecommendations
            .Where(r => r.Id == discovered.Id || r.Id == similar.Id).OrderBy(r => r.ReviewStatus).Select(r => r.ReviewStatus).ToListAsync());
    });

    /// <summary>Clicks the button of that text on the card of the item with that id, once it shows.</summary>
    private async Task Press(string text, int id)
    {
        // Runs pending UI jobs and a layout pass before each search, so cards bound since the last
        // look exist in the visual tree. SingleOrDefault throws if two visible buttons share the
        // text and id.
        Button? Find()
        {
            Dispatcher.UIThread.RunJobs();
            _window.UpdateLayout();
            return _window.GetVisualDescendants().OfType<Button>().SingleOrDefault(b => b.IsEffectivelyVisible
                && b.CommandParameter is int parameter && parameter == id
                && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));
        }
        // Waits until the button exists and its Command is bound, then executes the command with
        // its own parameter instead of raising a click.
        Assert.True(await WaitForAsync(() => Find() is { Command: not null }));
        var button = Find()!;
        button.Command!.Execute(button.CommandParameter);
        // The card vanishing confirms the item has left the pending list the view is bound to.
        Assert.True(await WaitForAsync(() => Find() is null));
    }

    /// <summary>
    /// Renders each recommendation as "type title" and sorts the strings, so comparisons do not
    /// depend on display order.
    /// </summary>
    private static List<string> Shown(PlaylistEditorViewModel editor, bool external) => editor.PendingLibraryExpansionRecommendationsView
        .Where(r => r.IsExternalRecommendation == external).Select(r => $"{r.RecommendationType} {r.TitleDisplay}").Order().ToList();

    /// <summary>
    /// Every track gets one primary genre at confidence 100, and the album defaults to Blue unless
    /// it is given.
    /// </summary>
    private static Track Tagged(string title, string artist, string genre, int year, string album = "Blue") => new()
    {
        Title = title, Artist = artist, AlbumArtist = artist, Album = album, Year = year,
        Genres = [new TrackGenre { Genre = genre, Confidence = 100, IsPrimary = true, Source = "test" }],
    };

    /// <summary>A dynamic playlist seeded by the Jazz genre, with the built-in weights and the tracks.</summary>
    private async Task<int> AddDynamicPlaylistAsync(string name, IEnumerable<Track> tracks)
    {
        // The built-in weights are nullable, and the initializer assumes each one has a value.
        var w = SimilarityWeightDefaults.BuiltIn;
        var playlist = new Playlist
        {
            Name = name, PlaylistType = PlaylistTypes.Dynamic, SortOrder = "manual", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
            DynamicConfig = new DynamicPlaylistConfig
            {
                ResultLimit = 10, AiMatchingMode = "Off", AlgorithmVersion = 1,
                WeightGenre = w.Genre!.Value, WeightSubgenre = w.Subgenre!.Value, WeightTone = w.Tone!.Value, WeightMood = w.Mood!.Value,
                WeightVocal = w.Vocal!.Value, WeightEra = w.Era!.Value, WeightTempo = w.Tempo!.Value,
                WeightInstrumentation = w.Instrumentation!.Value, WeightLyrical = w.Lyrical!.Value, WeightProduction = w.Production!.Value,
                Seeds = [new DynamicPlaylistSeed { SeedType = "genre", SeedValue = "Jazz" }],
            },
        };
        // The context is disposed before the service call, and SaveChangesAsync is what assigns
        // playlist.Id for the following lines.
        await using (var db = await Db())
        {
            db.Playlists.Add(playlist);
            await db.SaveChangesAsync();
        }
        await _app.Services.GetRequiredService<IPlaylistService>().AddTracksAsync(playlist.Id, tracks.Select(t => t.Id));
        return playlist.Id;
    }

    /// <summary>Opens the playlist in the main window's editor, as the playlists' Edit does.</summary>
    private async Task<PlaylistEditorViewModel> OpenEditorAsync(int playlistId)
    {
        var vm = (MainWindowViewModel)_window.DataContext!;
        // The track count is read first so the wait below can tell when the editor has loaded
        // every track, not just opened.
        var count = (await _app.Services.GetRequiredService<IPlaylistService>().GetPlaylistTracksAsync(playlistId)).Count;
        vm.Playlists.OpenPlaylistEditorCommand.Execute(playlistId);
        Assert.True(await WaitForAsync(() => vm.Library.IsPlaylistEditorView && vm.PlaylistEditor.PlaylistId == playlistId
                                              && vm.PlaylistEditor.TracksView.Count == count));
        return vm.PlaylistEditor;
    }

    /// <summary>
    /// Each call gives a new context that callers dispose, so reads see what the app's own contexts
    /// committed.
    /// </summary>
    private Task<PelvaZoDbContext> Db() =>
        _app.Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();

    public async Task DisposeAsync()
    {
        // The window is closed on the UI thread before the app and its services are disposed.
        await OnUiThread(() => { _window.Close(); return Task.CompletedTask; });
        await _app.DisposeAsync();
    }
}
