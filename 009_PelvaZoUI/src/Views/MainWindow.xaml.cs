using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Columns;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

/// <summary>
/// The app's window: the library views, the playlists and the queue, the player bar, the search
/// box, the app's screens and the settings and shortcuts dialogs that the view model asks for.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _vm;
    private readonly IServiceProvider _services;

    public MainWindow(MainWindowViewModel vm, IServiceProvider services)
    {
        // Set first: the tabs report their first selection while the window is built.
        _vm = vm;
        _services = services;
        InitializeComponent();
        DataContext = vm;
        vm.SearchFocusRequested = () => SearchBox.Focus();
        // The player re-reads the settings it shows (visualizer, waveform) once they are saved, and
        // the library its follow settings.
        vm.OpenSettingsRequested = async () =>
        {
            new SettingsDialog(services.GetRequiredService<SettingsViewModel>()) { Owner = this }.ShowDialog();
            await vm.Playback.RefreshPreferencesAsync();
            await vm.Library.RefreshLibraryFollowPreferencesAsync();
        };
        vm.OpenShortcutsRequested = () => new KeyboardShortcutsDialog { Owner = this }.ShowDialog();
        vm.GenerateDynamicPlaylistRequested = () => OpenPlaylistGenerator(null);
        vm.Playlists.EditDynamicPlaylistRequested += id => OpenPlaylistGenerator(id);
        vm.Playlists.PlaylistEditorRequested += OpenPlaylistEditor;
        vm.Library.ScrollPlayingTrackRequested += AlbumView.ScrollPlayingTrackIntoView;
        vm.Library.ScrollPlayingTrackRequested += TracksView.ScrollPlayingTrackIntoView;
        vm.Library.PropertyChanged += Library_PropertyChanged;
        vm.Library.ShowInLibraryRequested += id => _ = vm.Library.ShowTrackInLibraryAsync(id);
        TracksView.ShowColumns(services.GetRequiredService<ITrackColumnService>());
        // The player starts from its saved state and settings (the track it had, the visualizer
        // and waveform), takes up the loaded library list, and saves its state on the way out.
        Loaded += async (_, _) =>
        {
            await vm.Playback.RestoreStateAsync();
            await vm.Library.LoadTracksAsync();
            vm.Playback.TryRestoreLibraryContext(vm.Library.Tracks);
            await vm.Playlists.LoadAsync();
            await vm.Queue.LoadAsync();
        };
        Closing += (_, _) => vm.Playback.SaveStateSync();
    }

    /// <summary>A tab shows its view mode: picking one navigates the library there.</summary>
    private void LibraryTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The lists inside the tabs raise SelectionChanged too, and it bubbles up to here.
        if (e.OriginalSource == LibraryTabs
            && LibraryTabs.SelectedItem is TabItem { Tag: string tag }
            && Enum.TryParse<LibraryViewMode>(tag, out var mode)
            && _vm.Library.ActiveViewMode != mode)
        {
            _vm.Library.NavigateToViewCommand.Execute(mode);
        }
    }

    /// <summary>
    /// The library's own navigation (an artist or album opened, a genre or mood picked, the
    /// playing track revealed) brings its tab to the front.
    /// </summary>
    private void Library_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LibraryViewModel.ActiveViewMode)
            && LibraryTabs.Items.OfType<TabItem>().FirstOrDefault(t => Equals(t.Tag, _vm.Library.ActiveViewMode.ToString())) is { } tab)
        {
            tab.IsSelected = true;
        }
    }

    /// <summary>
    /// The player's Shift shortcuts; in a text box Shift with a letter or an arrow types or
    /// selects there instead.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Shift || e.OriginalSource is TextBoxBase)
        {
            return;
        }

        var playback = _vm.Playback;
        ICommand? command = e.Key switch
        {
            Key.F => playback.NextTrackCommand,
            Key.B => playback.PreviousTrackCommand,
            Key.Right => playback.SkipForward10Command,
            Key.Left => playback.SkipBack10Command,
            Key.Up => playback.VolumeUpCommand,
            Key.Down => playback.VolumeDownCommand,
            _ => null,
        };
        if (command is not null)
        {
            command.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>Loads the playlist into the editor under the playlists list, and shows that tab.</summary>
    private async void OpenPlaylistEditor(int playlistId)
    {
        var playlist = await _services.GetRequiredService<IPlaylistService>().GetPlaylistByIdAsync(playlistId);
        if (playlist is null)
        {
            return;
        }

        _vm.PlaylistEditor.LoadPlaylist(playlist.Id, playlist.Name, playlist.Description, playlist.PlaylistType == "dynamic");
        await _vm.PlaylistEditor.LoadTracksAsync();
        PlaylistsTab.IsSelected = true;
    }

    /// <summary>
    /// The generator for the given dynamic playlist, or for a new one; the playlists reload when it
    /// closes. In Remote mode (the remote client registered) it reads and saves the host's playlist.
    /// </summary>
    private async void OpenPlaylistGenerator(int? playlistId)
    {
        var generator = new PlaylistGeneratorViewModel(
            _services.GetRequiredService<ILibraryBrowseService>(),
            _services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>(),
            _services.GetRequiredService<IPlaylistGenerationBackgroundService>(),
            playlistId,
            _services.GetService<RemoteClient>());
        new PlaylistGeneratorWindow(generator) { Owner = this }.ShowDialog();
        await _vm.Playlists.LoadAsync();
    }

    private void ScanFolders_Click(object sender, RoutedEventArgs e) =>
        new ScanFoldersDialog(_services.GetRequiredService<ViewModels.ScanFoldersViewModel>()) { Owner = this }.ShowDialog();

    /// <summary>File organization, whose artist-name review opens the artist names dialog.</summary>
    private void FileOrganization_Click(object sender, RoutedEventArgs e)
    {
        var organization = _services.GetRequiredService<ViewModels.FileOrganizationViewModel>();
        organization.ReviewArtistNamesRequested = ReviewArtistNamesAsync;
        new FileOrganizationDialog(organization) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Opens the artist-name review; true when it applied or undid a correction, which the
    /// corrections' history shows.
    /// </summary>
    private async Task<bool> ReviewArtistNamesAsync()
    {
        var corrections = _services.GetRequiredService<IArtistCorrectionService>();
        async Task<string> HistoryAsync() => string.Join(",",
            (await corrections.GetHistoryAsync()).Select(s => $"{s.Id}:{s.LibraryUndoneAt}"));
        var before = await HistoryAsync();
        new ArtistNamesDialog(new Presentation.ViewModels.ArtistNamesViewModel(corrections)) { Owner = this }.ShowDialog();
        return await HistoryAsync() != before;
    }

    private void DapSync_Click(object sender, RoutedEventArgs e) =>
        new DapSyncDialog(_services.GetRequiredService<DapSyncViewModel>()) { Owner = this }.ShowDialog();

    private void Equalizer_Click(object sender, RoutedEventArgs e) =>
        new EqualizerWindow(_services.GetRequiredService<ViewModels.EqualizerViewModel>()) { Owner = this }.ShowDialog();

    private void CustomizeColumns_Click(object sender, RoutedEventArgs e) =>
        new CustomizeColumnsDialog(_services.GetRequiredService<ITrackColumnService>()) { Owner = this }.ShowDialog();

    private void Technicals_Click(object sender, RoutedEventArgs e) =>
        new TechnicalsWindow(_services.GetRequiredService<ViewModels.TechnicalsViewModel>()) { Owner = this }.ShowDialog();

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();
}
