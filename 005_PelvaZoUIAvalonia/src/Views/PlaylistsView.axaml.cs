using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelvaZo.Domain.Interfaces;
using PelvaZo.UI.Avalonia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class PlaylistsView : UserControl
{
    public PlaylistsView()
    {
        // InitializeComponent must run first, because it creates PlaylistGrid; the handlers below
        // would otherwise attach to nothing.
        InitializeComponent();

        // Double-click a row to open the playlist editor.
        PlaylistGrid.DoubleTapped += PlaylistGrid_DoubleTapped;
        // Right-click → select the row under the cursor so the
        // context-menu handlers (Play / Edit / Delete …) can use
        // PlaylistGrid.SelectedItem.
        PlaylistGrid.AddHandler(
            InputElement.PointerPressedEvent,
            PlaylistGrid_PointerPressedTunnel,
            RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Avalonia's DataGrid doesn't select a row on a plain right-click, so
    /// the ContextMenu opens with a null SelectedItem. On right-press, find
    /// the DataGridRow under the pointer and select it first — then let the
    /// normal Opened handler show the menu with the right playlist.
    /// </summary>
    private void PlaylistGrid_PointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(PlaylistGrid).Properties.IsRightButtonPressed)
        {
            return; // left-click etc. is handled by the grid normally
        }

        // FindAncestorOfType with true also tests the source itself, so a press on a cell's inner
        // text still reaches its row. An already-selected row is left as is, and the event is
        // never marked handled, so the grid goes on processing it.
        if (e.Source is Visual visual &&
            visual.FindAncestorOfType<DataGridRow>(true) is { } row &&
            row.DataContext is PlaylistSummaryViewModel summary &&
            !row.IsSelected)
        {
            PlaylistGrid.SelectedItem = summary;
        }
    }

    /// <summary>
    /// Yields null when DataContext is not a MainWindowViewModel, and every handler then does
    /// nothing.
    /// </summary>
    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    private PlaylistSummaryViewModel? SelectedPlaylist =>
        PlaylistGrid.SelectedItem as PlaylistSummaryViewModel;

    private void PlaylistGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            if (SelectedPlaylist is { } playlist && Vm is { } vm)
            {
                vm.Playlists.OpenPlaylistEditorCommand.Execute(playlist.Id);
            }
        }
        catch (Exception)
        {
            // Swallow — failing to open an editor shouldn't crash the app.
        }
    }

    // ── RIGHT-CLICK CONTEXT MENU ───────────────────────────────────────────
    private void Play_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (PlaylistGrid.SelectedItem is PlaylistSummaryViewModel summary
                && Vm is { } vm)
            {
                vm.Playlists.PlayPlaylistCommand.Execute(summary.Id);
            }
        }
        catch (Exception)
        {
            // Playback failure shouldn't crash the UI.
        }
    }

    private void AddToQueue_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedPlaylist is { } summary && Vm is { } vm)
            {
                // The returned task is discarded, so the catch below only sees exceptions thrown
                // before its first await.
                _ = vm.Queue.AddPlaylistToQueueAsync(summary.Id, summary.Name);
            }
        }
        catch (Exception)
        {
            // Queue mutation failure shouldn't crash the UI.
        }
    }

    private void Edit_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedPlaylist is { } playlist && Vm is { } vm)
            {
                // Deferred so the editor opens after the context-menu popup has closed.
                // Double-click has no popup, so it calls the command directly.
                ExecuteAfterPopupClose(() =>
                    vm.Playlists.OpenPlaylistEditorCommand.Execute(playlist.Id));
            }
        }
        catch (Exception)
        {
            // Navigation failure shouldn't crash the UI.
        }
    }

    private void Rename_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedPlaylist is { } summary && Vm is { } vm)
            {
                _ = vm.Playlists.RenamePlaylistCommand.ExecuteAsync(summary.Id);
            }
        }
        catch (Exception)
        {
            // Rename failure shouldn't crash the UI.
        }
    }

    private async void ExportM3U_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedPlaylist is null || Vm?.PlaylistEditor is null)
        {
            return;
        }
        // The export commands take no argument and act on whatever the shared editor has loaded,
        // so this replaces the editor's current playlist first.
        Vm.PlaylistEditor.LoadPlaylist(
            SelectedPlaylist.Id,
            SelectedPlaylist.Name,
            SelectedPlaylist.Description,
            SelectedPlaylist.IsDynamic);
        await Vm.PlaylistEditor.ExportM3UCommand.ExecuteAsync(null);
    }

    private async void ExportPLS_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedPlaylist is null || Vm?.PlaylistEditor is null)
        {
            return;
        }
        Vm.PlaylistEditor.LoadPlaylist(
            SelectedPlaylist.Id,
            SelectedPlaylist.Name,
            SelectedPlaylist.Description,
            SelectedPlaylist.IsDynamic);
        await Vm.PlaylistEditor.ExportPLSCommand.ExecuteAsync(null);
    }

    private void Delete_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedPlaylist is { } summary && Vm is { } vm)
            {
                _ = vm.Playlists.DeletePlaylistCommand.ExecuteAsync(summary.Id);
            }
        }
        catch (Exception)
        {
            // Delete failure shouldn't crash the UI.
        }
    }

    /// <summary>
    /// Adjusts the context-menu items to the selected playlist before the menu shows.
    /// </summary>
    private void PlaylistContextMenu_Opened(object? sender, RoutedEventArgs e)
    {
        // Dynamic settings are only offered for dynamic playlists.
        EditDynamicMenuItem.IsVisible = SelectedPlaylist?.IsDynamic ?? false;
        // Enabled state is set apart from visibility and follows WritesEnabled only.
        EditDynamicMenuItem.IsEnabled = Vm?.WritesEnabled ?? false;

        // Re-sync needs local mode and a Spotify-linked playlist.
        ResyncSpotifyMenuItem.IsEnabled = (Vm?.IsLocalMode ?? false)
            && (SelectedPlaylist?.IsSpotifyLinked ?? false);
    }

    private async void ResyncSpotify_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedPlaylist is not { } summary || Vm is not { } vm)
            {
                return;
            }
            // The order matters: point the shared editor at this playlist, load its tracks,
            // re-sync them, then reload the summary list so the grid shows the result.
            vm.PlaylistEditor.LoadPlaylist(summary.Id, summary.Name, summary.Description, summary.IsDynamic);
            await vm.PlaylistEditor.LoadTracksAsync();
            await vm.PlaylistEditor.ResyncSpotifyPlaylistCommand.ExecuteAsync(null);
            await vm.Playlists.LoadAsync();
        }
        catch (Exception)
        {
            // Re-sync failure shouldn't crash the UI.
        }
    }

    private void EditDynamic_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedPlaylist?.IsDynamic ?? false)
            {
                if (Vm is { } vm)
                {
                    // SelectedPlaylist is read again when the posted action runs, not at click
                    // time.
                    ExecuteAfterPopupClose(() =>
                        vm.Playlists.OpenEditDynamicPlaylistCommand.Execute(SelectedPlaylist.Id));
                }
            }
        }
        catch (Exception)
        {
            // Dynamic-edit open failure shouldn't crash the UI.
        }
    }

    // ── FAVORITES ──────────────────────────────────────────────────────────
    // A single left-click anywhere on the Favorites row plays it — the row is
    // a Border, not a DataGridRow, so it gets a PointerPressed handler; its
    // context-menu items have their own handlers below.
    private void FavoritesPlaylist_Click(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            // Only a left press plays; a right press falls through to the row's context menu.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }
            Vm?.Playlists.PlayFavoritesCommand.ExecuteAsync(null);
        }
        catch (Exception) { }
    }

    private void PlayFavorites_Click(object? sender, RoutedEventArgs e)
    {
        try { Vm?.Playlists.PlayFavoritesCommand.ExecuteAsync(null); }
        catch (Exception) { }
    }

    private void QueueFavorites_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Queues only when the favorites id is positive; otherwise nothing happens.
            if (Vm is { } vm && vm.Playlists.FavoritesPlaylistId > 0)
            {
                _ = vm.Queue.AddPlaylistToQueueAsync(vm.Playlists.FavoritesPlaylistId, "❤ Favorites");
            }
        }
        catch (Exception) { }
    }

    private async void ExportFavoritesM3U_Click(object? sender, RoutedEventArgs e) =>
        await ExportFavoritesAsync("m3u", "M3U Playlist", "Favorites.m3u");

    private async void ExportFavoritesPLS_Click(object? sender, RoutedEventArgs e) =>
        await ExportFavoritesAsync("pls", "PLS Playlist", "Favorites.pls");

    private async Task ExportFavoritesAsync(string format, string typeName, string suggestedName)
    {
        try
        {
            // There is no TopLevel while the view is detached from a window, and with none there
            // is no storage provider.
            if (TopLevel.GetTopLevel(this) is not { } topLevel)
            {
                return;
            }
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = $"Export Favorites as {format.ToUpperInvariant()}",
                DefaultExtension = format,
                SuggestedFileName = suggestedName,
                FileTypeChoices = new[] { new FilePickerFileType(typeName) { Patterns = new[] { $"*.{format}" } } }
            });
            // A null file means the picker was cancelled. TryGetLocalPath gives null for items
            // with no local file-system path, and those are skipped too.
            if (file is null || file.TryGetLocalPath() is not { } path)
            {
                return;
            }
            await App.Services.GetRequiredService<IFavoritesPlaylistService>()
                .ExportFavoritesAsync(path, format);
            App.Services.GetRequiredService<INotificationService>()
                .Show($"Favorites exported as {format.ToUpperInvariant()}.", NotificationType.Success, 3000);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs <paramref name="action"/> on a low dispatcher priority so it lands after the
    /// popup that hosted the menu-item click has finished closing.
    /// </summary>
    private static void ExecuteAfterPopupClose(Action action)
    {
        // Background priority runs after pending input and layout work, so the popup close
        // finishes first.
        Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
    }
}
