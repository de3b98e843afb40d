using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Columns;
using PelvaZo.Presentation.ContextMenus;
using PelvaZo.Presentation.Services;
using PelvaZo.UI.Avalonia.Services;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views.Controls;
using PelvaZo.UI.Avalonia.Views.Menus;

namespace PelvaZo.UI.Avalonia.Views;

public partial class MainWindow
{
    private readonly ITrackColumnService _columnService;
    private readonly IServiceProvider _services;
    /// <summary>The library whose playing track the list follows; set once following starts.</summary>
    private LibraryViewModel? _followLibrary;
    /// <summary>The column chooser's entries; the grid's menu shows them for a right-click on a header.</summary>
    private List<CheckBox> _columnToggles = [];
    private bool _columnMenuRequested;

    /// <summary>The open main window, the owner of pickers and dialogs started from view models.</summary>
    public static MainWindow? Current { get; private set; }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    /// <summary>The player whose active track the library follows.</summary>
    private PlaybackControlsViewModel PlaybackController => Vm!.Playback;

    public MainWindow(MainWindowViewModel viewModel, ITrackColumnService columnService, IServiceProvider services)
    {
        _columnService = columnService;
        _services = services;
        InitializeComponent();
        DataContext = viewModel;
        Current = this;

        ThemeSelector.ItemTemplate = DisplayNameItemTemplate;
        ToastList.ItemTemplate = ToastItemTemplate;
        SeekSliderInteraction.Attach(SeekSlider, () => Vm?.Playback);

        var library = viewModel.Library;
        InitializePlaybackCommands(library);
        WirePlaylistEditCallback(services.GetRequiredService<IPlaylistService>());
        WireLibraryPlayingTracking(library);
        InitializeSidebarNavigation(library);
        WireRequests(viewModel);
        WirePlaylistGenerator(viewModel);
        WireEnrichmentDialogs(library);

        _columnService.ColumnsChanged += (_, _) => RebuildTrackColumns();
        RebuildTrackColumns();
        UpdateSidebarForViewMode(library.ActiveViewMode);

        library.ScrollPlayingTrackRequested += id =>
        {
            var track = library.Tracks.FirstOrDefault(t => t.Id == id);
            if (track is not null)
                TrackDataGrid.ScrollIntoView(track, null);
        };

        TrackDataGrid.AddHandler(PointerPressedEvent, TrackGrid_PointerPressedTunnel, RoutingStrategies.Tunnel);
        InitializeShiftShortcuts(viewModel.Playback);
        services.GetRequiredService<AvaloniaConfirmationDialogService>().Initialize(this);
        Opened += async (_, _) =>
        {
            await library.InitializeAsync();
            _followLibrary = library;
            library.StartLibraryFollow();
            await viewModel.Queue.LoadAsync();
            await viewModel.Playlists.LoadAsync();
            // The saved volume, modes and current track (cued, paused) come back; a track of the
            // loaded list stands in as its row.
            await viewModel.Playback.RestoreStateAsync();
            viewModel.Playback.TryRestoreLibraryContext(library.Tracks);
        };
        Closed += (_, _) =>
        {
            library.StopLibraryFollow();
            viewModel.Playback.SaveStateSync();
        };
    }

    /// <summary>
    /// Shows the library's track list with the given track in it, scrolled into view.
    /// </summary>
    public async Task ShowTrackInLibraryAsync(int trackId)
    {
        if (Vm?.Library is not { } library)
            return;

        // The same reset that following the playing track uses: back to the unfiltered track list.
        ILibraryFollowSurface surface = library;
        if (!surface.IsTrackVisible(trackId))
            await surface.RevealLibraryAsync(CancellationToken.None);
        var track = library.Tracks.FirstOrDefault(t => t.Id == trackId);
        if (track is not null)
        {
            library.SelectedTrack = track;
            TrackDataGrid.ScrollIntoView(track, null);
        }
    }

    /// <summary>Builds the grid's columns from the active column choice, and the menu that toggles them.</summary>
    private void RebuildTrackColumns()
    {
        TrackDataGrid.Columns.Clear();
        foreach (var column in _columnService.ActiveColumns)
        {
            TrackDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Header,
                Binding = new ReflectionBinding(column.BindingPath),
                Width = new DataGridLength(column.DefaultWidth),
                CanUserSort = column.SortBy.HasValue,
                Tag = column
            });
        }

        ColumnCategory? category = null;
        var items = new List<ColumnToggleItem>();
        foreach (var column in _columnService.AllColumns)
        {
            items.Add(new ColumnToggleItem(column, _columnService.IsColumnActive(column.Id), _columnService)
            {
                ShowCategoryHeader = column.Category != category
            });
            category = column.Category;
        }

        _columnToggles = items.Select(item =>
        {
            var check = new CheckBox { Content = item.Header, IsChecked = item.IsActive };
            check.IsCheckedChanged += (_, _) => item.IsActive = check.IsChecked == true;
            return check;
        }).ToList();
    }

    /// <summary>
    /// The F1 dialog's Shift shortcuts, heard before the focused control (so the track list's
    /// Shift+arrow selection gives way), but not in a text box, where Shift types and selects.
    /// Window key bindings would be tried before any control, the text box too.
    /// </summary>
    private void InitializeShiftShortcuts(PlaybackControlsViewModel playback)
    {
        var shortcuts = new Dictionary<Key, System.Windows.Input.ICommand>
        {
            [Key.F] = playback.NextTrackCommand,
            [Key.B] = playback.PreviousTrackCommand,
            [Key.Right] = playback.SkipForward10Command,
            [Key.Left] = playback.SkipBack10Command,
            [Key.Up] = playback.VolumeUpCommand,
            [Key.Down] = playback.VolumeDownCommand
        };
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.KeyModifiers == KeyModifiers.Shift && e.Source is not TextBox
                && shortcuts.TryGetValue(e.Key, out var command) && command.CanExecute(null))
            {
                command.Execute(null);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// A header click sorts the library by that column's sort key in its natural direction (the
    /// arrow of its sort label), a second click the other way; the library loads in that order, so
    /// the grid sorts nothing itself.
    /// </summary>
    private void TrackDataGrid_Sorting(object? sender, DataGridColumnEventArgs e)
    {
        e.Handled = true;
        if (Vm?.Library is not { } library || e.Column.Tag is not TrackColumnDefinition { SortBy: { } sortBy } column)
            return;
        if (library.SortOption == sortBy)
        {
            library.SortDescending = !library.SortDescending;
            return;
        }
        library.SortOption = sortBy;
        library.SortDescending = column.SortNaturallyDescending;
    }

    /// <summary>
    /// A right-click on a row outside the selection selects that row, so the menu acts on it; one
    /// on a column header asks for the column chooser.
    /// </summary>
    private void TrackGrid_PointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(TrackDataGrid).Properties.IsRightButtonPressed)
            return;
        var source = e.Source as Visual;
        _columnMenuRequested = source?.FindAncestorOfType<DataGridColumnHeader>(true) is not null;
        if (source?.FindAncestorOfType<DataGridRow>(true) is { DataContext: TrackViewModel track, IsSelected: false })
            TrackDataGrid.SelectedItem = track;
    }

    /// <summary>The track menu of the selected rows, as the album and folder grids build it.</summary>
    private void TrackContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        var columns = _columnMenuRequested;
        _columnMenuRequested = false;
        if (columns)
        {
            TrackContextMenu.ItemsSource = _columnToggles;
            return;
        }

        var selected = TrackDataGrid.SelectedItems.OfType<TrackViewModel>().ToHashSet();
        var tracks = TrackDataGrid.CollectionView?.OfType<TrackViewModel>().Where(selected.Contains).ToArray() ?? [];
        if (Vm is not { } vm || tracks.Length == 0)
        {
            e.Cancel = true;
            return;
        }

        vm.Library.SetContextTracks(tracks);
        var selection = TrackMenuSelection.From(tracks.Select(t => (t.Id, t.IsFavorite, t.UserRating)));
        var single = tracks.Length == 1 ? tracks[0] : null;
        TrackContextMenuBuilder.Populate(
            TrackContextMenu,
            selection,
            TrackMenuSurface.Library,
            TrackContextMenuBuilder.CreateContext(vm, isInLibraryView: true),
            async (action, rating) =>
            {
                vm.Library.SetContextTracks(tracks);
                await TrackContextMenuBuilder.TryExecuteCommonAsync(
                    TrackDataGrid, vm, action, rating, single?.Id, single?.FilePath);
            },
            TrackContextMenuBuilder.LoadPlaylistsAsync,
            TrackContextMenuBuilder.CreateAddToPlaylist(TrackDataGrid, vm, selection.TrackIds));
    }

    /// <summary>Marks the sidebar button of the shown view.</summary>
    private void UpdateSidebarForViewMode(LibraryViewMode mode)
    {
        foreach (var button in Sidebar.Children.OfType<Button>())
            button.FontWeight = Equals(button.Tag, mode.ToString())
                ? FontWeight.Bold
                : FontWeight.Normal;
    }

    private void Nav_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string name } && Enum.TryParse<LibraryViewMode>(name, out var mode))
            Vm?.Library.NavigateToViewCommand.Execute(mode);
    }

    /// <summary>Opens the windows the view models ask for.</summary>
    private void WireRequests(MainWindowViewModel viewModel)
    {
        viewModel.SearchFocusRequested = () => SearchBox.Focus();
        viewModel.OpenShortcutsRequested = () => new KeyboardShortcutsDialog().ShowDialog(this);
        viewModel.OpenSettingsRequested = () =>
            new SettingsWindow(_services.GetRequiredService<SettingsViewModel>()).ShowDialog(this);
        viewModel.Library.ScanFoldersRequested += () =>
            new ScanFoldersDialog(_services.GetRequiredService<ScanFoldersViewModel>()).ShowDialog(this);
        viewModel.Library.ViewTrackDetailsRequested += trackId =>
            new TrackDetailsDialog(TrackDetailsDialog.CreateViewModel(trackId)).ShowDialog(this);
        viewModel.Library.ViewArtistDetailsRequested += artist =>
            new ArtistDetailsDialog(DetailDialogFactory.CreateArtist(artist.Name)).ShowDialog(this);
        viewModel.Library.ViewAlbumDetailsRequested += album =>
            new AlbumDetailsDialog(DetailDialogFactory.CreateAlbum(album.Album, album.Artist)).ShowDialog(this);
        viewModel.Queue.ShowInLibraryRequested += trackId => _ = ShowTrackInLibraryAsync(trackId);
    }

    // ===== The screens the sidebar and the transport bar open =====

    private MiniPlayerWindow? _miniPlayer;
    private EqualizerWindow? _equalizer;

    /// <summary>The mini player over this window's view model; a second click brings it forward.</summary>
    private void MiniPlayer_Click(object? sender, RoutedEventArgs e)
    {
        if (_miniPlayer is null)
        {
            _miniPlayer = new MiniPlayerWindow { DataContext = Vm };
            _miniPlayer.Closed += (_, _) => _miniPlayer = null;
            _miniPlayer.Show();
        }
        _miniPlayer.Activate();
    }

    /// <summary>The equalizer with its saved settings, which it applies to the player.</summary>
    private async void Equalizer_Click(object? sender, RoutedEventArgs e)
    {
        if (_equalizer is not null)
        {
            _equalizer.Activate();
            return;
        }
        _equalizer = new EqualizerWindow { DataContext = _services.GetRequiredService<EqualizerViewModel>() };
        _equalizer.Closed += (_, _) => _equalizer = null;
        _equalizer.Show(this);
        try
        {
            await _equalizer.LoadAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write("UI._OnEqualizerLoad", ex);
        }
    }

    private void Technicals_Click(object? sender, RoutedEventArgs e)
    {
        var viewModel = _services.GetRequiredService<Presentation.ViewModels.TechnicalsViewModel>();
        var dialog = new TechnicalsDialog(viewModel);
        dialog.Closed += (_, _) => viewModel.Dispose();
        dialog.ShowDialog(this);
    }

    /// <summary>Organizes the tracks chosen in the track list, or else all the list shows.</summary>
    private void OrganizeFiles_Click(object? sender, RoutedEventArgs e)
    {
        var chosen = TrackDataGrid.SelectedItems.OfType<TrackViewModel>().Select(t => t.Id).ToList();
        var viewModel = _services.GetRequiredService<FileOrganizationViewModel>();
        viewModel.TrackIds = chosen.Count > 0 ? chosen : Vm!.Library.Tracks.Select(t => t.Id).ToList();
        // "Review artist names…" opens the library's artist review, where the window handles one.
        if (Vm!.Library.ArtistNamesReviewRequested is { } review)
            viewModel.ReviewArtistNamesRequested = () => review(string.Empty);
        new FileOrganizationDialog { DataContext = viewModel }.ShowDialog(this);
    }

    private void DapSync_Click(object? sender, RoutedEventArgs e) =>
        new DapSyncDialog(_services.GetRequiredService<DapSyncViewModel>()).ShowDialog(this);
}
