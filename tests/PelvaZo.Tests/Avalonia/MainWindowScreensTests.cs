/*
 * Builds the full app composition over a temporary storage folder and seeds four tracks with real
 * files and a playlist of two of them. It then starts the app, shows the main window and clicks
 * its buttons through automation peers to open secondary windows. A class handler on
 * WindowOpenedEvent records only the window types under test in _opened, so Opened can require
 * exactly one window of a kind. The network tests start local DAAP share servers on free ports and
 * hand them straight to the network view model. DisposeAsync closes the recorded windows and the
 * main window, disposes the services and deletes the temporary folder.
 */
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.Storage;
using PelvaZo.Stubs.Daap;
using PelvaZo.Tests.Playback;
using PelvaZo.Tests.RemoteServer;
using PelvaZo.UI.Avalonia;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;
using static PelvaZo.Tests.Avalonia.HeadlessApp;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// The screens the main window opens from its sidebar, its top bar and its transport bar, each
/// from its entry in the window as the app composes it, on a small library.
/// </summary>
[Collection(nameof(HeadlessApp))]
public sealed class MainWindowScreensTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own folder, which holds the storage, the logs and the music
    /// files.
    /// </summary>
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-screens-");
    private readonly List<Window> _opened = [];
    /// <summary>
    /// Kept so the class-wide handler can be removed at teardown and stops recording windows for
    /// later tests.
    /// </summary>
    private IDisposable? _openedHandler;
    private ServiceProvider _services = null!;
    private MainWindow _window = null!;

    private string Music => Path.Combine(_root.FullName, "music");
    private LibraryViewModel Library => _services.GetRequiredService<LibraryViewModel>();

    /// <summary>Four tracks with files (two Rock by Ana, two Jazz by Bo) and a playlist of the Rock ones.</summary>
    public Task InitializeAsync() => OnUiThread(async () =>
    {
        // Storage is initialized and the database migrated before the first context is created,
        // since the seeding below needs the schema.
        _services = AppComposition.Build(new AppStorageProfile("Test", _root.FullName, _root.FullName, string.Empty));
        _services.GetRequiredService<DevelopmentStorageBootstrapper>().EnsureInitialized();
        await AppComposition.MigrateDatabaseAsync(_services);
        Directory.CreateDirectory(Music);
        await using (var db = await _services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
        {
            var folder = new LibraryFolder { FolderName = "music", FolderPath = Music, IsEnabled = true };
            // Each tuple holds artist, title and genre. Track numbers follow the array order, 1 to
            // 4, which gives the sync test its 01 and 02 file names.
            var tracks = new[] { ("Ana", "Stone", "Rock"), ("Ana", "Iron", "Rock"), ("Bo", "Smoke", "Jazz"), ("Bo", "Night", "Jazz") }
                .Select((t, i) => new Track
                {
                    LibraryFolder = folder, FilePath = Path.Combine(Music, t.Item2 + ".mp3"), Title = t.Item2,
                    Artist = t.Item1, AlbumArtist = t.Item1, Album = t.Item1 + " Album", TrackNumber = i + 1,
                    Genres = [new TrackGenre { Genre = t.Item3, IsPrimary = true }],
                    CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
                }).ToList();
            db.Tracks.AddRange(tracks);
            var playlist = new Playlist { Name = "Road Trip", PlaylistType = PlaylistTypes.Static, SortOrder = "manual", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            db.Playlists.Add(playlist);
            // This first save gives the tracks and the playlist their generated ids, which the
            // playlist rows need.
            await db.SaveChangesAsync();
            // Only the first two tracks, Stone and Iron, join the playlist, at positions 0 and 1.
            db.PlaylistTracks.AddRange(tracks.Take(2).Select((t, i) => new PlaylistTrack { PlaylistId = playlist.Id, TrackId = t.Id, Position = i, AddedAt = DateTime.UtcNow }));
            await db.SaveChangesAsync();
            // Each file's text names its track, and the sync test reads that text back from the
            // copy.
            foreach (var track in tracks)
                await File.WriteAllTextAsync(track.FilePath, "audio of " + track.Title);
        }
        await AppComposition.StartAsync(_services);
        _window = _services.GetRequiredService<MainWindow>();
        _window.Show();
        // Only the screens under test: other tests' windows may open on the same UI thread.
        _openedHandler = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            if (window is MiniPlayerWindow or EqualizerWindow or TechnicalsDialog or FileOrganizationDialog or DapSyncDialog)
                _opened.Add(window);
        });
        // Loads the track list, so each test starts with all four tracks.
        await Library.LoadTracksAsync();
    });

    /// <summary>A click as the button's automation peer makes it, once the button is enabled.</summary>
    private static async Task Click(Button button)
    {
        // Waits for the button to be enabled before invoking it, within the WaitFor limit.
        await WaitFor(() => button.IsEffectivelyEnabled);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        // Polls up to 400 times at 50 ms, about twenty seconds, and a condition still false at the
        // end fails the assertion.
        for (var wait = 0; wait < 400 && !condition(); wait++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Fails unless exactly one window of that type opened during the test.
    /// </summary>
    private T Opened<T>() where T : Window => Assert.Single(_opened.OfType<T>());

    [Fact]
    public Task The_mini_player_opens_once_over_the_main_windows_player() => OnUiThread(async () =>
    {
        // The button is clicked twice, and since only one window is recorded, the second click
        // opened no new mini player.
        await Click(_window.MiniPlayerButton);
        await Click(_window.MiniPlayerButton);

        // Sharing the main window's DataContext means the mini player works on the same player
        // state.
        Assert.Same(_window.DataContext, Opened<MiniPlayerWindow>().DataContext);
    });

    [Fact]
    public Task The_equalizer_opens_on_its_saved_preset_and_sets_the_players_bands() => OnUiThread(async () =>
    {
        await using (var db = await _services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
        {
            (await db.UserPreferences.SingleAsync()).EqualizerSettingsJson = """{"Enabled":true,"ActivePreset":1,"Bands":[]}""";
            await db.SaveChangesAsync();
        }

        await Click(_window.EqualizerButton);
        var equalizer = (EqualizerViewModel)Opened<EqualizerWindow>().DataContext!;
        // The preset is loaded after the window opens, so the test waits for it.
        await WaitFor(() => equalizer.SelectedPreset == EqualizerPreset.Rock);
        // Setting a band on the view model must reach the audio player without a further wait and
        // leave its equalizer enabled.
        equalizer.Band3 = 6;

        var player = _services.GetRequiredService<IAudioPlayer>();
        Assert.True(player.EqualizerEnabled);
        Assert.Equal(6f, player.GetEqualizerBand(3));
    });

    [Fact]
    public Task Technicals_opens_on_the_diagnostics_and_the_log_folder() => OnUiThread(async () =>
    {
        await Click(_window.TechnicalsButton);
        var technicals = (Presentation.ViewModels.TechnicalsViewModel)Opened<TechnicalsDialog>().DataContext!;

        // The header text starts with Updated once the diagnostics have been gathered.
        await WaitFor(() => technicals.GeneratedAtText.StartsWith("Updated"));
        // The log folder is expected in a logs folder under the storage root given to the profile.
        Assert.Equal(Path.Combine(_root.FullName, "logs"), technicals.LogFolderPath);
        Assert.Equal(3, technicals.OperationRows.Count);
    });

    [Fact]
    public Task File_organization_previews_the_tracks_chosen_in_the_list() => OnUiThread(async () =>
    {
        await WaitFor(() => Library.Tracks.Any(t => t.Title == "Smoke"));
        var chosen = Library.Tracks.Single(t => t.Title == "Smoke");
        // The organize button previews the tracks selected in the grid, so one row is selected
        // first.
        _window.TrackDataGrid.SelectedItems.Add(chosen);

        await Click(_window.OrganizeFilesButton);
        var organizer = (FileOrganizationViewModel)Opened<FileOrganizationDialog>().DataContext!;
        // The template joins artist, title and the file's own extension, so Smoke by Bo becomes
        // Bo/Smoke.mp3 under the base folder.
        organizer.Template = "{Artist}/{Title}{Ext}";
        organizer.BaseFolderPath = Path.Combine(_root.FullName, "sorted");
        await organizer.PreviewCommand.ExecuteAsync(null);

        // Only the selected track gets a preview, not the whole library.
        var preview = Assert.Single(organizer.Previews);
        Assert.Equal((chosen.Id, Path.Combine(_root.FullName, "sorted", "Bo", "Smoke.mp3")), (preview.TrackId, preview.ProposedPath));
    });

    [Fact]
    public Task The_network_view_lists_a_shares_songs() => OnUiThread(async () =>
    {
        using var audio = new GeneratedAudio();
        // A one-second 8 kHz mono sine file gives the share one song named after the file.
        audio.Make("shared.wav", "-r 8000 -c 1", "synth 1 sine 220");
        var port = RemoteServerHostTests.FreePort();
        await using var share = DaapShareServer.Build(["--folder", audio.Folder, "--name", "Share", "--urls", $"http://127.0.0.1:{port}"]);
        await share.StartAsync();

        // Navigation is asynchronous, so the test waits for the network view mode before it looks
        // for the view.
        await Click(_window.NavNetwork);
        await WaitFor(() => Library.IsNetworkView);
        var view = _window.GetVisualDescendants().OfType<NetworkView>().Single();
        Assert.True(view.IsVisible);
        // The server is set directly instead of being discovered, and selecting it in the list
        // starts loading its songs.
        var server = new DiscoveredServer { Id = "Share._daap._tcp.local", Name = "Share", Host = "127.0.0.1", Port = port, Protocol = NetworkProtocol.Daap };
        _services.GetRequiredService<NetworkViewModel>().Servers = [server];
        view.ServerList.SelectedItem = server;

        // The songs come from the share over HTTP, so the test polls until at least one is shown.
        await WaitFor(() => view.RemoteTrackGrid.ItemsSource is IEnumerable<RemoteTrack> songs && songs.Any());
        Assert.Contains("shared", ((IEnumerable<RemoteTrack>)view.RemoteTrackGrid.ItemsSource!).Select(t => t.Title));
    });

    [Fact]
    public Task A_share_that_answers_late_does_not_replace_the_songs_of_the_share_picked_after_it() => OnUiThread(async () =>
    {
        using var slowAudio = new GeneratedAudio();
        using var fastAudio = new GeneratedAudio();
        slowAudio.Make("slow.wav", "-r 8000 -c 1", "synth 1 sine 220");
        fastAudio.Make("fast.wav", "-r 8000 -c 1", "synth 1 sine 330");
        var (slowPort, fastPort) = (RemoteServerHostTests.FreePort(), RemoteServerHostTests.FreePort());
        await using var slow = DaapShareServer.Build(["--folder", slowAudio.Folder, "--name", "Slow", "--urls", $"http://127.0.0.1:{slowPort}"]);
        await using var fast = DaapShareServer.Build(["--folder", fastAudio.Folder, "--name", "Fast", "--urls", $"http://127.0.0.1:{fastPort}"]);
        // The slow share holds every request until released, and says when it has sent its songs.
        var release = new TaskCompletionSource();
        var songsSent = new TaskCompletionSource();
        // The middleware is added before StartAsync and runs on every request. Each request waits
        // for release, and songsSent completes once the item list of database 1 has been answered.
        slow.Use(async (context, next) =>
        {
            await release.Task;
            await next(context);
            if (context.Request.Path == "/databases/1/items") songsSent.TrySetResult();
        });
        await slow.StartAsync();
        await fast.StartAsync();

        await Click(_window.NavNetwork);
        await WaitFor(() => Library.IsNetworkView);
        var view = _window.GetVisualDescendants().OfType<NetworkView>().Single();
        DiscoveredServer Share(string name, int port) => new() { Id = name + "._daap._tcp.local", Name = name, Host = "127.0.0.1", Port = port, Protocol = NetworkProtocol.Daap };
        var (slowServer, fastServer) = (Share("Slow", slowPort), Share("Fast", fastPort));
        _services.GetRequiredService<NetworkViewModel>().Servers = [slowServer, fastServer];
        // Slow is selected first and Fast right after, so Slow's load is still pending when Fast's
        // songs arrive.
        view.ServerList.SelectedItem = slowServer;
        view.ServerList.SelectedItem = fastServer;
        IEnumerable<string> Shown() => ((IEnumerable<RemoteTrack>?)view.RemoteTrackGrid.ItemsSource ?? []).Select(t => t.Title);
        await WaitFor(() => Shown().Contains("fast"));

        // Releasing lets the slow share answer, and the half-second delay after its songs are sent
        // gives a late result time to reach the grid.
        release.SetResult();
        // Fails after 20 seconds if the slow share never sends its songs.
        await songsSent.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await Task.Delay(500);

        // Only Fast's song may remain, so Slow's late answer must not replace it.
        Assert.Equal(["fast"], Shown());
    });

    [Fact]
    public Task Device_sync_copies_a_playlists_files_and_its_m3u_into_the_device_folder() => OnUiThread(async () =>
    {
        var device = Directory.CreateDirectory(Path.Combine(_root.FullName, "player")).FullName;
        // The bind asks for consent; the user says yes.
        using var consent = Window.WindowOpenedEvent.AddClassHandler<ConfirmationDialog>((dialog, _) =>
        {
            // Only the dialog that names this device folder is answered, and the close is posted
            // so it runs after the open event has been handled.
            if (dialog.MessageText.Text?.Contains(device) == true)
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() => dialog.Close(true));
        });

        // Every button here starts asynchronous work, so each step waits on the view model before
        // the next: create the device, add the playlist as a profile, bind, preview, then sync.
        await Click(_window.DapSyncButton);
        var dialog = Opened<DapSyncDialog>();
        var sync = (DapSyncViewModel)dialog.DataContext!;
        await WaitFor(() => sync.AvailablePlaylists.Any(p => p.Name == "Road Trip"));
        dialog.NewDeviceNameBox.Text = "Player";
        dialog.NewDevicePathBox.Text = device;
        await Click(dialog.CreateDeviceButton);
        await WaitFor(() => sync.SelectedDevice is not null);
        dialog.PlaylistChoice.SelectedItem = sync.AvailablePlaylists.Single(p => p.Name == "Road Trip");
        await Click(dialog.AddPlaylistButton);
        await WaitFor(() => sync.SelectedDevice?.Profiles.Count == 1);
        await Click(dialog.BindButton);
        await WaitFor(() => sync.SelectedDevice?.TargetId is not null);
        await Click(dialog.PreviewButton);
        await WaitFor(() => sync.Preview?.CanExecute == true);
        await Click(dialog.SyncButton);
        await WaitFor(() => sync.LastResult?.Outcome == DapSyncOutcome.Completed);

        // Files land in artist and album folders with a two-digit track number, so Iron, track 2,
        // arrives as 02 - Iron.mp3 with its text intact.
        Assert.Equal("audio of Iron", File.ReadAllText(Path.Combine(device, "Ana", "Ana Album", "02 - Iron.mp3")));
        // The m3u entries are paths relative to the device folder.
        Assert.Contains(Path.Combine("Ana", "Ana Album", "01 - Stone.mp3"), File.ReadAllLines(Path.Combine(device, "Road Trip.m3u")));
    });

    [Fact]
    public Task Ticking_a_genre_in_the_facet_sidebar_narrows_the_track_list_and_stays_ticked() => OnUiThread(async () =>
    {
        // The facet sidebar shows by default while the filter panel is off.
        Assert.True(_window.FacetPanel.IsVisible);
        await WaitFor(() => Library.FacetSidebar.FacetGroups.Any(g => g.Name == "Genre"));

        // Jazz is ticked through its item view model, the way the checkbox binding would tick it.
        Library.FacetSidebar.FacetGroups.Single(g => g.Name == "Genre").Items.Single(i => i.Value == "Jazz").IsSelected = true;

        // Only Bo's two Jazz tracks should remain, and Order makes the check independent of list
        // order.
        await WaitFor(() => Library.Tracks.Count == 2);
        Assert.Equal(["Night", "Smoke"], Library.Tracks.Select(t => t.Title).Order());
        // The tick must survive the sidebar reloading after the filter is applied.
        await WaitFor(() => Library.FacetSidebar.HasActiveSelections);
        Assert.True(Library.FacetSidebar.FacetGroups.Single(g => g.Name == "Genre").Items.Single(i => i.Value == "Jazz").IsSelected);
    });

    [Fact]
    public Task The_filters_toggle_shows_the_filter_panel_whose_chips_narrow_the_track_list() => OnUiThread(async () =>
    {
        await WaitFor(() => Library.Filter.GenreChips.Any(c => c.Value == "Rock"));

        // Turning the toggle on shows the filter panel and hides the facet sidebar.
        _window.FiltersToggle.IsChecked = true;

        Assert.True(_window.LibraryFilterPanel.IsVisible);
        Assert.False(_window.FacetPanel.IsVisible);
        // One step of the chip's state cycle narrows the list to Rock, leaving Ana's two tracks.
        Library.Filter.GenreChips.Single(c => c.Value == "Rock").CycleStateCommand.Execute(null);
        await WaitFor(() => Library.Tracks.Count == 2);
        Assert.Equal(["Iron", "Stone"], Library.Tracks.Select(t => t.Title).Order());
    });

    [Fact]
    public Task Moving_an_era_bound_in_the_filter_panel_narrows_the_track_list() => OnUiThread(async () =>
    {
        await using (var db = await _services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
        {
            foreach (var track in await db.Tracks.ToListAsync())
                track.Year = track.Title switch { "Stone" => 1975, "Iron" => 1985, "Smoke" => 1995, _ => 2005 };
            await db.SaveChangesAsync();
        }
        _window.FiltersToggle.IsChecked = true;
        // With the maximum at 1990 and the filter enabled, Stone and Iron remain.
        Library.Filter.EraMax = 1990;
        Library.Filter.EraFilterEnabled = true;
        await WaitFor(() => Library.Tracks.Count == 2);

        // Raising the minimum to 1980 drops Stone, leaving only Iron.
        Library.Filter.EraMin = 1980;

        await WaitFor(() => Library.Tracks.Count == 1);
        Assert.Equal("Iron", Library.Tracks.Single().Title);
    });

    public async Task DisposeAsync()
    {
        await OnUiThread(async () =>
        {
            // The handler is removed first, so windows opened by later tests are not recorded.
            _openedHandler?.Dispose();
            // Still-visible windows close in reverse order of opening, before the main window.
            foreach (var window in _opened.Where(w => w.IsVisible).Reverse())
                window.Close();
            _window.Close();
            await _services.DisposeAsync();
        });
        // The folder is deleted only after the services are disposed, so nothing in it is still in
        // use.
        await HeadlessApp.DeleteFolderAsync(_root);
    }
}
