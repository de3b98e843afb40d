/*
 * Starts a HeadlessApp for each test and runs AppComposition.StartAsync on it. The tests check the
 * background AI suggestion queue and the main window: its track grid, context menu, header
 * sorting, keyboard shortcuts, rating column, restore of the saved playback state, and a startup
 * rescan of a missing folder. The helpers build on one another: AddTracksAsync seeds tracks,
 * ShowTracksAsync shows the window and waits for the library to list them, WaitUntil polls while
 * running the dispatcher's queued jobs, and Click presses and releases a mouse button inside a
 * control. WaitUntil gives up silently, so each test asserts its condition afterwards.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Tests.Playback;
using PelvaZo.UI.Avalonia;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;
using static PelvaZo.Tests.Avalonia.HeadlessApp;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// What the started app runs beside its windows, and the main window's track list, shortcuts and
/// playback state, on the app's own composition and Avalonia's headless platform. They run apart
/// from other tests: a container that goes disposes the process's one LibVLC engine.
/// </summary>
[Collection(nameof(HeadlessApp))]
public sealed class MainWindowJobsTests : IAsyncLifetime
{
    private readonly HeadlessApp _app = new();

    public Task InitializeAsync() => OnUiThread(async () =>
    {
        await _app.StartAsync();
        await AppComposition.StartAsync(_app.Services);
    });

    /// <summary>
    /// The artist letter runs down from Z by position: Amber, Birch and Cedar get Artist Z, Artist
    /// Y and Artist X, so sorting by artist reverses the title order.
    /// </summary>
    private Task<Track[]> AddTracksAsync(params string[] titles) =>
        _app.AddTracksAsync(titles.Select((title, i) => new Track
        {
            FilePath = Path.Combine(_app.Folder, title + ".mp3"), Title = title, Artist = $"Artist {(char)('Z' - i)}"
        }).ToArray());

    /// <summary>The window once its start (the library's first load, the restore) is through.</summary>
    private async Task<(MainWindow Window, LibraryViewModel Library, DataGrid Grid)> ShowTracksAsync(int count)
    {
        var window = _app.Services.GetRequiredService<MainWindow>();
        window.Show();
        var library = _app.Services.GetRequiredService<LibraryViewModel>();
        // Past the count, a fixed half second and a run of the dispatcher's jobs let the rest of
        // the window's start finish. UpdateLayout then builds the rows and headers that the tests
        // look up in the visual tree.
        await WaitUntil(() => library.Tracks.Count == count);
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return (window, library, window.FindControl<DataGrid>("TrackDataGrid")!);
    }

    /// <summary>
    /// Up to 50 rounds of 100 ms, five seconds in all, running the dispatcher's pending jobs after
    /// each delay; it returns on timeout without failing.
    /// </summary>
    private static async Task WaitUntil(Func<bool> done)
    {
        for (var wait = 0; wait < 50 && !done(); wait++)
        {
            await Task.Delay(100);
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static void Click(MainWindow window, Visual target, MouseButton button)
    {
        // Aims 8,8 pixels inside the target, translated to window coordinates; the target must be
        // in the window's visual tree for a point to come back.
        var at = target.TranslatePoint(new Point(8, 8), window)!.Value;
        window.MouseDown(at, button);
        window.MouseUp(at, button);
        Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public Task The_started_app_works_off_the_ai_suggestion_queue_in_the_background() => OnUiThread(async () =>
    {
        // Enriching a track queues it for AI suggestions; the queue runs once the app started it
        // and stores the AI stand-in's answer (as the app's Ollama provider) for the review.
        await using var ai = await _app.StartAiStandInAsync(prefs => prefs.EnableAiMetadataSuggestions = true);
        var queue = _app.Services.GetRequiredService<IAiMetadataSuggestionQueueService>();
        var track = (await AddTracksAsync("Low Tide"))[0];
        await queue.EnqueueAsync(track.Id);

        await WaitUntil(() => queue.RemainingCount == 0);
        // WaitUntil does not fail on timeout, so the count is asserted again.
        Assert.Equal(0, queue.RemainingCount);
        var proposal = Assert.Single(await _app.Services.GetRequiredService<IMetadataEnrichmentService>().GetPendingEnrichmentsAsync(track.Id));
        Assert.Equal("AI suggestion", proposal.KindLabel);
        Assert.Contains("tide", proposal.ProposedData.Themes!.Select(t => t.Theme));
    });

    [Fact]
    public Task A_model_that_answers_too_late_fails_its_track_and_the_ai_queue_goes_on() => OnUiThread(async () =>
    {
        // A listener that never answers stands for a model still loading; the timeout is one second.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // Kept listening but never accepted from, so the app's connection opens and then waits.
        silent.Start();
        try
        {
            await using var ai = await _app.StartAiStandInAsync(prefs => (prefs.EnableAiMetadataSuggestions, prefs.AiSummaryTimeoutSeconds, prefs.OllamaBaseUrl)
                = (true, 1, $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}"));
            var queue = _app.Services.GetRequiredService<IAiMetadataSuggestionQueueService>();
            await queue.EnqueueRangeAsync((await AddTracksAsync("Low Tide", "Silver Fjord")).Select(t => t.Id).ToList());

            await WaitUntil(() => queue.RemainingCount == 0);
            // Both tracks leave the queue although neither gets an answer: two one-second timeouts
            // fit within WaitUntil's five seconds.
            Assert.Equal(0, queue.RemainingCount);
        }
        finally
        {
            // In finally, so the port is released even when an assertion throws.
            silent.Stop();
        }
    });

    [Fact]
    public Task Right_clicking_a_track_row_opens_the_track_menu_whose_add_to_queue_queues_it() => OnUiThread(async () =>
    {
        await AddTracksAsync("Low Tide", "Silver Fjord");
        var (window, _, grid) = await ShowTracksAsync(2);
        // Only a visible row bound to Silver Fjord's view model matches; Single fails on none or
        // on more than one.
        var row = grid.GetVisualDescendants().OfType<DataGridRow>().Single(r => r.IsVisible && r.DataContext is TrackViewModel { Title: "Silver Fjord" });

        Click(window, row, MouseButton.Right);
        var items = grid.ContextMenu!.Items.OfType<MenuItem>().ToList();
        Assert.Contains(items, i => i.Header as string == "ℹ View Details…");
        items.Single(i => i.Header as string == "+ Add to Queue").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        var queue = _app.Services.GetRequiredService<QueueViewModel>();
        await WaitUntil(() => queue.Items.Count > 0);
        // The queue should hold only the right-clicked track, not the other listed one.
        Assert.Equal("Silver Fjord", Assert.Single(queue.Items.OfType<PelvaZo.Presentation.ViewModels.QueueItemViewModel>()).Title);
        window.Close();
    });

    [Fact]
    public Task A_column_header_click_sorts_the_track_list_by_that_column_and_a_second_the_other_way() => OnUiThread(async () =>
    {
        // The artists run the other way from the titles.
        await AddTracksAsync("Amber", "Birch", "Cedar");
        var (window, library, grid) = await ShowTracksAsync(3);
        var header = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().Single(h => h.Content as string == "Artist");

        // First click: ascending by artist, X, Y, Z, so Cedar leads and SortDescending is false.
        Click(window, header, MouseButton.Left);
        await WaitUntil(() => library.Tracks.FirstOrDefault()?.Title == "Cedar");
        Assert.Equal((SortOption.Artist, false), (library.SortOption, library.SortDescending));
        Assert.Equal(["Cedar", "Birch", "Amber"], library.Tracks.Select(t => t.Title));

        // Second click on the same header: descending, Z first, so Amber leads.
        Click(window, header, MouseButton.Left);
        await WaitUntil(() => library.Tracks.FirstOrDefault()?.Title == "Amber");
        Assert.Equal(["Amber", "Birch", "Cedar"], library.Tracks.Select(t => t.Title));
        window.Close();
    });

    [Fact]
    public Task The_listed_shortcuts_work_in_the_main_window_and_shift_ones_not_in_the_search_box() => OnUiThread(async () =>
    {
        // The window's start restores this volume; the keys come after it.
        await _app.Services.GetRequiredService<IPlaybackStateService>().SaveStateAsync(new PlaybackState { Volume = 0.5, RepeatMode = "off" });
        // No tracks, so the window's start only needs the library to list none.
        var (window, _, grid) = await ShowTracksAsync(0);
        var playback = _app.Services.GetRequiredService<PlaybackControlsViewModel>();
        await WaitUntil(() => Math.Abs(playback.Volume - 0.5) < 0.001);

        grid.Focus();
        window.KeyPress(Key.Down, RawInputModifiers.Shift, PhysicalKey.ArrowDown, null);
        // Shift+Down lowers the volume by 0.05, from 0.5 to 0.45; Ctrl+M then mutes it to 0.
        Assert.Equal(0.45, playback.Volume, 3);
        window.KeyPress(Key.M, RawInputModifiers.Control, PhysicalKey.M, "m");
        Assert.Equal(0, playback.Volume, 3);

        window.FindControl<TextBox>("SearchBox")!.Focus();
        window.KeyPress(Key.M, RawInputModifiers.Control, PhysicalKey.M, "m");
        window.KeyPress(Key.Down, RawInputModifiers.Shift, PhysicalKey.ArrowDown, null);
        // In the search box, Ctrl+M still works and brings back 0.45, while Shift+Down is left to
        // the box: had it been handled, the volume would be 0.40.
        Assert.Equal(0.45, playback.Volume, 3);
        window.Close();
    });

    [Fact]
    public Task The_main_window_brings_back_the_saved_volume_and_current_track() => OnUiThread(async () =>
    {
        using var audio = new GeneratedAudio();
        // A short generated sine-tone WAV, so LibVLC has a real file to load.
        var file = audio.Make("fjord.wav", "-r 8000 -c 1", "synth 3 sine 330");
        // One track, so no next one is looked ahead at while the app is taken down.
        var track = (await AddTracksAsync("Silver Fjord"))[0];
        await using (var db = await _app.Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
            await db.Tracks.Where(t => t.Id == track.Id).ExecuteUpdateAsync(t => t.SetProperty(x => x.FilePath, file));
        await _app.Services.GetRequiredService<IPlaybackStateService>().SaveStateAsync(
            new PlaybackState { CurrentTrackId = track.Id, Volume = 0.4, RepeatMode = "off" });

        var window = _app.Services.GetRequiredService<MainWindow>();
        window.Show();
        var playback = _app.Services.GetRequiredService<PlaybackControlsViewModel>();
        // Cued: the player has the file loaded (its length known) and the bar its waveform, the
        // LibVLC work that must be through before the app is taken down.
        var player = _app.Services.GetRequiredService<IAudioPlayer>();
        await WaitUntil(() => player.Duration > TimeSpan.Zero && playback.NowPlaying.WaveformData.Length > 0);

        Assert.Equal("Silver Fjord", playback.NowPlaying.Title);
        Assert.Equal(track.Id, playback.CurrentPlayingTrackId);
        Assert.Equal(0.4, playback.Volume, 3);
        // Restored and cued, but the restore does not start playback.
        Assert.False(playback.IsPlaying);
        window.Close();
    });

    [Fact]
    public Task A_rating_set_on_a_listed_track_shows_in_its_rating_column() => OnUiThread(async () =>
    {
        await AddTracksAsync("Low Tide");
        // Switched on before the window shows, so the grid is built with a Rating column.
        _app.Services.GetRequiredService<PelvaZo.Presentation.Columns.ITrackColumnService>().ToggleColumn("Rating");
        var (window, library, grid) = await ShowTracksAsync(1);
        var row = grid.GetVisualDescendants().OfType<DataGridRow>().Single(r => r.IsVisible);

        await library.SetRatingForTrackAsync(3, library.Tracks[0]);
        // Runs the queued jobs so the cell shows the new rating before it is read.
        Dispatcher.UIThread.RunJobs();

        var cell = (TextBlock)grid.Columns.Single(c => c.Header as string == "Rating").GetCellContent(row)!;
        Assert.Equal("3", cell.Text);
        window.Close();
    });

    [Fact]
    public Task A_startup_rescan_of_a_folder_that_is_gone_ends_the_scan() => OnUiThread(async () =>
    {
        await using (var db = await _app.Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
        {
            // A startup-rescan folder whose path was never created.
            db.LibraryFolders.Add(new LibraryFolder
            {
                FolderName = "Unplugged", FolderPath = Path.Combine(_app.Folder, "Unplugged"), IsEnabled = true, RescanOnStartup = true
            });
            await db.SaveChangesAsync();
        }
        var library = _app.Services.GetRequiredService<LibraryViewModel>();

        await library.InitializeAsync();

        // Once InitializeAsync returns, the scan over the missing folder has ended: the library is
        // not scanning and no status detail is left.
        Assert.False(library.IsScanning);
        Assert.Equal(string.Empty, library.ScanStatusDetail);
    });

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
