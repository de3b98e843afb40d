/*
 * Drives the main window of the app as composed at start, on the UI thread, and checks the screens
 * it opens when view models ask for them. The playlist editor opens inside the library view, while
 * the generator, enrichment review, re-enrichment and artist-name dialogs open as windows owned by
 * the main window. Each test seeds tracks through the app helper or a fresh database context, runs
 * a command on the window's view model, then polls with Until for the awaited state or owned
 * window. InitializeAsync creates and shows the window, and DisposeAsync closes it before
 * disposing the app.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;
using static PelvaZo.Tests.Avalonia.HeadlessApp;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// The screens the main window opens for the view models' requests, on the app as it is composed
/// at start: the playlist editor, the dynamic playlist dialog and the enrichment and artist-name
/// dialogs.
/// </summary>
[Collection(nameof(HeadlessApp))]
public sealed class MainWindowRequestedScreensTests : IAsyncLifetime
{
    private readonly HeadlessApp _app = new();
    private MainWindow _window = null!;
    /// <summary>
    /// The window's DataContext is the main view model, and the cast throws if it is anything else.
    /// </summary>
    private MainWindowViewModel Vm => (MainWindowViewModel)_window.DataContext!;

    /// <summary>
    /// Runs on the UI thread because the window must be created and shown there, and Services is
    /// read only once StartAsync has finished.
    /// </summary>
    public Task InitializeAsync() => OnUiThread(async () =>
    {
        await _app.StartAsync();
        _window = _app.Services.GetRequiredService<MainWindow>();
        _window.Show();
    });

    [Fact]
    public Task A_playlist_opened_for_editing_shows_the_editor_and_Back_returns_to_the_playlists() => OnUiThread(async () =>
    {
        var ids = await AddTracksAsync(("One", "Ann"), ("Two", "Ann"), ("Three", "Ann"));
        var playlists = _app.Services.GetRequiredService<IPlaylistService>();
        var playlist = await playlists.CreatePlaylistAsync("Road");
        await playlists.AddTracksAsync(playlist.Id, ids);

        Vm.Playlists.OpenPlaylistEditorCommand.Execute(playlist.Id);
        // Opening the editor is asynchronous, so the test waits for the editor view and all three
        // tracks before it reorders them.
        await Until(() => Vm.Library.IsPlaylistEditorView && Vm.PlaylistEditor.TracksView.Count == 3);
        // Moving the third track by -1 turns One, Two, Three into One, Three, Two, and removing
        // the first then leaves Three, Two.
        await Vm.PlaylistEditor.MoveTracksAsync([ids[2]], -1);
        await Vm.PlaylistEditor.RemoveTracksAsync([ids[0]]);
        Assert.Equal(["Three", "Two"], Vm.PlaylistEditor.TracksView.Cast<PlaylistTrackViewModel>().Select(r => r.Title));

        Vm.PlaylistEditor.BackCommand.Execute(null);
        // Back returns to the playlists view, and a row count of 2 shows that the removal was
        // saved and not only shown in the editor.
        await Until(() => Vm.Library.IsPlaylistsView && Vm.Playlists.Playlists.Single(p => p.Id == playlist.Id).TrackCount == 2);
    });

    [Fact]
    public Task The_editor_regenerates_AI_notes_through_the_stand_in_and_takes_them_over_as_the_description() => OnUiThread(async () =>
    {
        // The AI service the app starts here lives for this test only and is disposed when the
        // test ends.
        await using var ai = await _app.StartAiStandInAsync();
        var playlists = _app.Services.GetRequiredService<IPlaylistService>();
        var playlist = await playlists.CreatePlaylistAsync("Road");
        await playlists.AddTracksAsync(playlist.Id, await AddTracksAsync(("One", "Ann")));
        Vm.Playlists.OpenPlaylistEditorCommand.Execute(playlist.Id);
        await Until(() => Vm.Library.IsPlaylistEditorView && Vm.PlaylistEditor.TracksView.Count == 1);

        // Regenerating fills both the description and the curation hints, and the assertions check
        // fixed pieces of the answer for a one-track, one-artist playlist.
        await Vm.PlaylistEditor.RefreshAiNotesCommand.ExecuteAsync(null);
        Assert.StartsWith("Road gathers 1", Vm.PlaylistEditor.AiGeneratedDescription);
        Assert.Contains("Keep the Ann tracks apart", Vm.PlaylistEditor.AiGeneratedCurationHints);
        await Vm.PlaylistEditor.UseAiGeneratedDescriptionCommand.ExecuteAsync(null);
        // Taking over the description must persist it, so the test reads it back through the
        // service rather than from the view model.
        Assert.Equal(Vm.PlaylistEditor.AiGeneratedDescription, (await playlists.GetPlaylistByIdAsync(playlist.Id))!.Description);
    });

    [Fact]
    public Task The_library_generator_fills_itself_from_a_description_and_saves_a_dynamic_playlist_that_the_playlists_list() => OnUiThread(async () =>
    {
        await using var ai = await _app.StartAiStandInAsync();
        await AddTracksAsync(("One", "Ann", "Jazz"), ("Two", "Ann", "Jazz"), ("Loud", "Ann", "Rock"), ("Elsewhere", "Bo", "Pop"));

        Vm.Library.GenerateDynamicPlaylistCommand.Execute(null);
        // The dialog is a window owned by the main window, and SingleOrDefault throws if two such
        // windows are open.
        var dialog = await Until(() => _window.OwnedWindows.OfType<PlaylistGeneratorDialog>().SingleOrDefault());
        var generator = (PlaylistGeneratorViewModel)dialog.DataContext!;
        generator.PromptText = "Ann, only jazz, without rock";
        await generator.InterpretPromptCommand.ExecuteAsync(null);
        // Interpreting the prompt should split the wish into a required and an excluded genre, and
        // the tuple checks both in one assertion.
        Assert.Equal(("Jazz", "Rock"), (generator.RequiredGenresText, generator.ExcludedGenres));
        Assert.Contains(generator.ArtistSeeds, s => s.SeedValue == "Ann");
        // Matching is switched off, so the generated tracks follow only the interpreted rules.
        generator.AiMatchingMode = "Off";
        await generator.GeneratePlaylistCommand.ExecuteAsync(null);

        // Saving adds a row named after the generator's PlaylistName, and the dialog must be
        // closed by then.
        var row = await Until(() => Vm.Playlists.Playlists.SingleOrDefault(p => p.Name == generator.PlaylistName));
        Assert.True(row.IsDynamic);
        Assert.Empty(_window.OwnedWindows);
        var playlists = _app.Services.GetRequiredService<IPlaylistService>();
        // The dynamic playlist's tracks arrive after its row does, so the test polls the database
        // for any tracks before it checks that the Rock track and the other artist's track were
        // left out.
        await Until(async () => (await playlists.GetPlaylistTracksAsync(row.Id)).Count > 0);
        Assert.DoesNotContain((await playlists.GetPlaylistTracksAsync(row.Id)).Select(t => t.Track.Title), t => t is "Loud" or "Elsewhere");
    });

    [Fact]
    public Task Reviewing_pending_enrichments_accepts_a_stored_AI_suggestion() => OnUiThread(async () =>
    {
        var ids = await AddTracksAsync(("One", "Ann"));
        // The pending suggestion is written straight to the database, so the review queue holds
        // one entry with one mood at confidence 80.
        await using (var db = await Db())
        {
            db.TrackMetadataEnrichments.Add(new TrackMetadataEnrichment
            {
                TrackId = ids[0], Source = "ai", FeatureKind = "ai_metadata_suggestion", ProviderName = "ollama",
                EnrichmentStatus = "pending", FetchedAt = DateTime.UtcNow,
                ProposedData = """{"source":"ai","moods":[{"mood":"Calm","confidence":80}]}""",
            });
            await db.SaveChangesAsync();
        }

        // The command is not awaited yet, because it keeps running while the review dialog is
        // open.
        var review = Vm.Library.ReviewPendingQueueCommand.ExecuteAsync(null);
        var dialog = await Until(() => _window.OwnedWindows.OfType<EnrichmentReviewDialog>().SingleOrDefault());
        // Accepting approves the stored suggestion and writes its mood onto the track.
        await ((EnrichmentReviewViewModel)dialog.DataContext!).AcceptSelectedCommand.ExecuteAsync(null);
        await review;

        await using (var db = await Db())
        {
            Assert.Equal("approved", (await db.TrackMetadataEnrichments.SingleAsync()).EnrichmentStatus);
            // Moods live in their own table, so Include is needed, and Single proves that exactly
            // one mood was added.
            Assert.Equal("Calm", (await db.Tracks.Include(t => t.Moods).SingleAsync()).Moods.Single().Mood);
        }
        Assert.False(Vm.Library.HasPendingEnrichments);
    });

    [Fact]
    public Task Re_enriching_a_track_opens_the_re_enrichment_dialog_for_it() => OnUiThread(async () =>
    {
        var ids = await AddTracksAsync(("One", "Ann"));
        await using (var db = await Db())
            Vm.Library.ReEnrichSelectedTrackCommand.Execute(new TrackViewModel(await db.Tracks.SingleAsync(t => t.Id == ids[0])));
        var dialog = await Until(() => _window.OwnedWindows.OfType<ReEnrichmentDialog>().SingleOrDefault());
        var reEnrichment = (ReEnrichmentViewModel)dialog.DataContext!;
        // A one-track scope is labelled with that track's title and counts one track.
        Assert.Equal(("One", 1), (reEnrichment.ScopeLabel, reEnrichment.TotalTrackCount));
        reEnrichment.CancelCommand.Execute(null);
        // Cancel must close the dialog, leaving the main window with no owned windows.
        await Until(() => _window.OwnedWindows.Count == 0);
    });

    [Fact]
    public Task An_artist_name_applied_in_the_review_shows_in_the_artist_grid() => OnUiThread(async () =>
    {
        // The two spellings differ only in case and show as two artists in the grid until they are
        // merged.
        await AddTracksAsync(("One", "Nina Blue"), ("Two", "nina blue"));
        await Vm.Library.NavigateToViewAsync(LibraryViewMode.Artists);
        Assert.Equal(2, Vm.Library.ArtistGrid.Artists.Count);

        // The command is held unawaited because it waits for the artist-names dialog to close.
        var rename = Vm.Library.RenameArtistCommand.ExecuteAsync(Vm.Library.ArtistGrid.Artists.First(a => a.Name == "Nina Blue"));
        var dialog = await Until(() => _window.OwnedWindows.OfType<ArtistNamesDialog>().SingleOrDefault());
        var names = (ArtistNamesViewModel)dialog.DataContext!;
        names.CanonicalName = "Nina Blue";
        await names.PreviewCommand.ExecuteAsync(null);
        await names.ApplyCommand.ExecuteAsync(null);
        // The dialog is closed by hand after Apply, which lets the rename command finish.
        dialog.Close();
        await rename;

        // Assert.Single proves that both spellings now show as one artist under the chosen name.
        Assert.Equal("Nina Blue", Assert.Single(Vm.Library.ArtistGrid.Artists).Name);
    });

    /// <summary>
    /// Each call returns a new context, which the caller disposes.
    /// </summary>
    private async Task<PelvaZoDbContext> Db() =>
        await _app.Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();

    /// <summary>
    /// Forwards each track with a null genre, so these tracks get no genre rows.
    /// </summary>
    private Task<int[]> AddTracksAsync(params (string Title, string Artist)[] tracks) =>
        AddTracksAsync(tracks.Select(t => (t.Title, t.Artist, (string?)null)).ToArray());

    /// <summary>
    /// Each file path is the title plus .mp3 inside the app folder, and a given genre is stored at
    /// confidence 100.
    /// </summary>
    private async Task<int[]> AddTracksAsync(params (string Title, string Artist, string? Genre)[] tracks) =>
        (await _app.AddTracksAsync(tracks.Select(t => new Track
        {
            FilePath = Path.Combine(_app.Folder, t.Title + ".mp3"), Title = t.Title,
            Artist = t.Artist, AlbumArtist = t.Artist, Album = "Album",
            Genres = t.Genre is null ? [] : [new TrackGenre { Genre = t.Genre, Confidence = 100 }],
        }).ToArray())).Select(r => r.Id).ToArray();

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, and returns the first non-null value or
    /// throws TimeoutException.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> value) where T : class
    {
        for (var wait = 0; wait < 100; wait++)
        {
            if (value() is { } found) return found;
            await Task.Delay(100);
        }
        throw new TimeoutException("The screen did not show what was awaited.");
    }

    /// <summary>
    /// Turns true into a non-null value and false into null, so the generic poll serves bool
    /// conditions too.
    /// </summary>
    private static Task Until(Func<bool> condition) => Until(() => condition() ? "" : null);

    private static async Task Until(Func<Task<bool>> condition)
    {
        // Unlike the other overloads, a timeout ends in a failed assertion, which queries the
        // condition one last time.
        for (var wait = 0; wait < 100 && !await condition(); wait++) await Task.Delay(100);
        Assert.True(await condition());
    }

    public async Task DisposeAsync()
    {
        // The window must be closed on the UI thread, and the app is disposed after that.
        await OnUiThread(() => { _window.Close(); return Task.CompletedTask; });
        await _app.DisposeAsync();
    }
}
