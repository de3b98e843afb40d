/*
 * Code-behind for the playlists list. It turns row double-clicks, context-menu items and the
 * favorites entry into calls on the playlists, queue, playback and playlist-editor view models,
 * all reached through the MainWindowViewModel in DataContext. Most handlers read the selected row
 * and pass its Id to a command, and do nothing when no row is selected. The right-button preview
 * handler runs before the menu opens and moves the selection to the clicked row, so the
 * menu-opening handler and every menu item act on that row. The export and resync handlers first
 * load the row into the playlist editor, whose commands then act on it.
 */
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using PelvaZo.UI.ViewModels;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelvaZo.UI.Views;

public partial class PlaylistsView : UserControl
{
    /// <summary>
    /// Null when DataContext is not a MainWindowViewModel, for example before binding; handlers
    /// reach it through Vm?. or return early, so they then do nothing.
    /// </summary>
    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    public PlaylistsView()
    {
        InitializeComponent();
    }

    /// <summary>The selected playlist row, or null when nothing is selected.</summary>
    private PlaylistSummaryViewModel? SelectedPlaylist
        => PlaylistList.SelectedItem as PlaylistSummaryViewModel;

    /// <summary>Double-clicking a row opens it for editing (same as context-menu Edit).</summary>
    private void PlaylistItem_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedPlaylist is not null)
            Vm?.Playlists.OpenPlaylistEditorCommand.Execute(SelectedPlaylist.Id);
    }

    /// <summary>Plays the editor's double-clicked track within its playlist.</summary>
    private async void EditorTrack_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Acts only when the clicked element is a ListViewItem whose row data is a TrackViewModel
        // and the main view model is available.
        if (sender is ListViewItem { DataContext: TrackViewModel track } && Vm is { } vm)
        {
            // ToList gives playback its own list of the editor's tracks, and IndexOf gives the
            // start position of the clicked track: clicking the third row passes 2.
            var tracks = vm.PlaylistEditor.Tracks.ToList();
            await vm.Playback.PlayTrackInPlaylistAsync(track, tracks, tracks.IndexOf(track), vm.PlaylistEditor.PlaylistId);
        }
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPlaylist is not null)
            Vm?.Playlists.PlayPlaylistCommand.Execute(SelectedPlaylist.Id);
    }

    private async void AddToQueue_Click(object sender, RoutedEventArgs e)
    {
        // The pattern reads the selection once into playlist, so Id and Name come from the same
        // row.
        if (SelectedPlaylist is not { } playlist || Vm is null) return;
        await Vm.Queue.AddPlaylistToQueueAsync(playlist.Id, playlist.Name);
    }

    /// <summary>
    /// Edit Playlist menu item: opens the selected playlist in the editor.
    /// </summary>
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPlaylist is not null)
            Vm?.Playlists.OpenPlaylistEditorCommand.Execute(SelectedPlaylist.Id);
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPlaylist is not null)
            Vm?.Playlists.RenamePlaylistCommand.Execute(SelectedPlaylist.Id);
    }

    private async void ExportM3U_Click(object sender, RoutedEventArgs e)
    {
        // Returns when no row is selected or there is no editor to load it into.
        if (SelectedPlaylist is null || Vm?.PlaylistEditor is null) return;
        // Load the playlist into the editor so ExportM3U can use it.
        Vm.PlaylistEditor.LoadPlaylist(SelectedPlaylist.Id, SelectedPlaylist.Name, SelectedPlaylist.Description, false);
        await Vm.PlaylistEditor.ExportM3UCommand.ExecuteAsync(null);
    }

    private async void ExportPLS_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPlaylist is null || Vm?.PlaylistEditor is null) return;
        // Uses the same load-then-export order as the M3U handler, so the PLS command works on the
        // selected playlist.
        Vm.PlaylistEditor.LoadPlaylist(SelectedPlaylist.Id, SelectedPlaylist.Name, SelectedPlaylist.Description, false);
        await Vm.PlaylistEditor.ExportPLSCommand.ExecuteAsync(null);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPlaylist is not null)
            Vm?.Playlists.DeletePlaylistCommand.Execute(SelectedPlaylist.Id);
    }

    /// <summary>
    /// Select the row under the cursor BEFORE the context menu opens, so
    /// right-clicking a different row acts on that row (not stale selection).
    /// </summary>
    private void PlaylistList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the exact element under the cursor, such as a text block inside a cell,
        // until it reaches a row, a column header or the top of the tree (null).
        var dep = e.OriginalSource as DependencyObject;
        while (dep is not null && dep is not ListViewItem && dep is not GridViewColumnHeader)
            dep = VisualTreeHelper.GetParent(dep);

        // An unselected row becomes the selection, and an already selected row keeps the current
        // selection. A header or empty space clears it, so ContextMenuOpening then suppresses the
        // menu.
        if (dep is ListViewItem item && item.IsSelected == false)
            PlaylistList.SelectedItem = item.DataContext;
        else if (dep is not ListViewItem)
            PlaylistList.UnselectAll();
    }

    /// <summary>
    /// Suppresses the context menu when nothing is selected. Otherwise shows the
    /// Edit Dynamic item only for dynamic playlists and enables the Resync with
    /// Spotify item only for linked playlists in local mode.
    /// </summary>
    private void PlaylistList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (SelectedPlaylist is null)
        {
            // Marking the event handled keeps the context menu from opening.
            e.Handled = true;
            return;
        }

        EditDynamicMenuItem.Visibility = SelectedPlaylist?.IsDynamic == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Enablement is set separately from visibility, so a dynamic playlist shows the item
        // greyed out while writes are disabled.
        EditDynamicMenuItem.IsEnabled = Vm?.WritesEnabled == true;
        ResyncSpotifyMenuItem.IsEnabled = Vm?.IsLocalMode == true &&
                                          SelectedPlaylist?.IsSpotifyLinked == true;
    }

    private async void ResyncSpotify_Click(object sender, RoutedEventArgs e)
    {
        // Captures the row once so that all three awaited steps below use the same playlist, even
        // if the selection changes meanwhile.
        var selected = SelectedPlaylist;
        if (selected is null || Vm?.PlaylistEditor is null) return;

        Vm.PlaylistEditor.LoadPlaylist(
            selected.Id,
            selected.Name,
            selected.Description,
            selected.IsDynamic);

        // Tracks are loaded into the editor before the resync runs. Afterwards the playlists list
        // is reloaded so the rows reflect the result.
        await Vm.PlaylistEditor.LoadTracksAsync();
        await Vm.PlaylistEditor.ResyncSpotifyPlaylistCommand.ExecuteAsync(null);
        await Vm.Playlists.LoadAsync();
    }

    private void EditDynamic_Click(object sender, RoutedEventArgs e)
    {
        // Checks IsDynamic again even though the menu item is collapsed for other playlists.
        if (SelectedPlaylist?.IsDynamic == true)
            Vm?.Playlists.OpenEditDynamicPlaylistCommand.Execute(SelectedPlaylist.Id);
    }

    private void FavoritesPlaylist_Click(object sender, MouseButtonEventArgs e)
    {
        Vm?.Playlists.OpenFavoritesEditorCommand.Execute(null);
    }

    private void PlayFavorites_Click(object sender, RoutedEventArgs e)
    {
        Vm?.Playlists.PlayFavoritesCommand.Execute(null);
    }

    private async void QueueFavorites_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // Favorites has no row of its own, so its id comes from the playlists view model and its
        // name is fixed here.
        await Vm.Queue.AddPlaylistToQueueAsync(Vm.Playlists.FavoritesPlaylistId, "❤ Favorites");
    }

    private async void ExportFavoritesM3U_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export Favorites as M3U",
            Filter = "M3U Playlist (*.m3u)|*.m3u|All files|*.*",
            DefaultExt = ".m3u",
            FileName = "Favorites.m3u"
        };

        // ShowDialog returns a nullable bool, and cancelling or closing the dialog gives anything
        // but true, so nothing is exported.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The command takes a single string of the form format|path, for example
            // "m3u|C:\Music\Favorites.m3u".
            await Vm.Playlists.ExportFavoritesCommand.ExecuteAsync($"m3u|{dialog.FileName}");
        }
        catch (Exception ex)
        {
            // An exception from the export is shown in an error box rather than escaping this
            // async void handler.
            MessageBox.Show($"Export failed: {ex.Message}", "Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ExportFavoritesPLS_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export Favorites as PLS",
            Filter = "PLS Playlist (*.pls)|*.pls|All files|*.*",
            DefaultExt = ".pls",
            FileName = "Favorites.pls"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // Same format|path parameter as the M3U export, here with the pls prefix.
            await Vm.Playlists.ExportFavoritesCommand.ExecuteAsync($"pls|{dialog.FileName}");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Export failed: {ex.Message}", "Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
