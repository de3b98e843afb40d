/*
 * Code-behind for a view that shows a folder tree beside a track grid and forwards user actions to
 * the library's location-tree and library view models. Tunnel-phase pointer handlers make a
 * right-click select the folder or row under the pointer before its context menu opens, so menu
 * commands act on what was clicked. Folder menu clicks run location-tree commands with no
 * parameter and rely on the tree's current selection. The track menu collects the selected tracks
 * in displayed order, stores them as context tracks and fills the menu through a shared builder.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class LibraryByLocationView : UserControl
{
    public LibraryByLocationView()
    {
        InitializeComponent();
        // Tunnel routing runs this handler before the grid and its rows process the press, so the
        // clicked row is already selected when the context menu opens.
        LocationTrackGrid.AddHandler(
            PointerPressedEvent,
            TrackGrid_PointerPressedTunnel,
            RoutingStrategies.Tunnel);

        FolderTree.AddHandler(
            PointerPressedEvent,
            FolderTree_PointerPressedTunnel,
            RoutingStrategies.Tunnel);
    }

    private void FolderTree_PointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(FolderTree);
        if (!point.Properties.IsRightButtonPressed)
            return;

        if (e.Source is not Visual visual)
            return;

        // Walks up from the pressed visual, itself included, to its TreeViewItem; presses outside
        // an item, or on an item whose data is not a FolderNode, are ignored.
        if (visual.FindAncestorOfType<TreeViewItem>(true) is not { DataContext: FolderNode node })
            return;

        // Skips the assignment when the folder is already selected, so a right-click on it raises
        // no new selection change.
        if (!ReferenceEquals(FolderTree.SelectedItem, node))
            FolderTree.SelectedItem = node;
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    /// <summary>
    /// Any exception from the command is swallowed here and goes no further than this handler.
    /// </summary>
    private void FolderTree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (sender is TreeView tv && tv.SelectedItem is FolderNode node)
            {
                var vm = DataContext as MainWindowViewModel;
                if (vm != null) vm.Library.LocationTree.SelectFolderCommand.Execute(node);
            }
        }
        catch (Exception) { }
    }

    private void OpenInExplorer_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var vm = DataContext as MainWindowViewModel;
            // No parameter is passed, so the target folder cannot come from the menu item itself;
            // the right-click handler above first makes the clicked folder the selected one.
            if (vm != null) vm.Library.LocationTree.OpenFolderCommand.Execute(null);
        }
        catch (Exception) { }
    }

    private void RescanFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var vm = DataContext as MainWindowViewModel;
            if (vm != null) vm.Library.LocationTree.RescanFolderCommand.Execute(null);
        }
        catch (Exception) { }
    }

    private void QueueFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var vm = DataContext as MainWindowViewModel;
            if (vm != null) vm.Library.LocationTree.QueueFolderCommand.Execute(null);
        }
        catch (Exception) { }
    }

    private void ToggleExcludeFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var vm = DataContext as MainWindowViewModel;
            if (vm != null) vm.Library.LocationTree.ExcludeFolderCommand.Execute(null);
        }
        catch (Exception) { }
    }

    // --- Track grid ---

    private void LocationTrackGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        SyncTrackSelection();
    }

    /// <summary>
    /// Copies the grid's multi-selection onto each track's IsSelected flag, using a hash set so
    /// that n tracks with k selected cost about n+k lookups rather than n×k. SelectedTrack gets the
    /// grid's primary selected item, or null when none.
    /// </summary>
    private void SyncTrackSelection()
    {
        var lib = Vm?.Library;
        if (lib == null) return;
        var selected = LocationTrackGrid.SelectedItems.OfType<TrackViewModel>().ToHashSet();
        foreach (var track in lib.Tracks)
            track.IsSelected = selected.Contains(track);
        lib.SelectedTrack = LocationTrackGrid.SelectedItem as TrackViewModel;
    }

    private void TrackGrid_PointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(LocationTrackGrid);
        if (!point.Properties.IsRightButtonPressed)
            return;

        var row = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true);
        // Only an unselected row replaces the selection, so right-clicking inside an existing
        // multi-selection keeps it and the menu applies to all selected tracks.
        if (row?.DataContext is TrackViewModel track && !row.IsSelected)
            LocationTrackGrid.SelectedItem = track;
    }

    private void TrackContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // No menu opens without the main view model or when the sender is not a ContextMenu.
        if (Vm is not { } vm || sender is not ContextMenu menu)
        {
            e.Cancel = true;
            return;
        }

        var selectedIds = LocationTrackGrid.SelectedItems.OfType<TrackViewModel>().ToHashSet();
        // Filtering the grid's collection view by the selected set returns tracks in displayed
        // order rather than selection order; a null collection view gives an empty array, which
        // cancels the menu below.
        var tracks = LocationTrackGrid.CollectionView?.OfType<TrackViewModel>()
            .Where(selectedIds.Contains)
            .ToArray() ?? [];

        if (tracks.Length == 0)
        {
            e.Cancel = true;
            return;
        }

        vm.Library.SetContextTracks(tracks);

        var selection = PelvaZo.Presentation.ContextMenus.TrackMenuSelection.From(
            tracks.Select(t => (t.Id, t.IsFavorite, t.UserRating)));
        // The track's id and file path are passed to actions only when exactly one track is
        // selected.
        var single = tracks.Length == 1 ? tracks[0] : null;

        Views.Menus.TrackContextMenuBuilder.Populate(
            menu,
            selection,
            PelvaZo.Presentation.ContextMenus.TrackMenuSurface.Folder,
            Views.Menus.TrackContextMenuBuilder.CreateContext(vm),
            async (action, rating) =>
            {
                // The context tracks are set again when an action runs, so it uses the tracks
                // captured when this menu opened even if they changed in the meantime.
                vm.Library.SetContextTracks(tracks);
                await Views.Menus.TrackContextMenuBuilder.TryExecuteCommonAsync(
                    LocationTrackGrid,
                    vm,
                    action,
                    rating,
                    single?.Id,
                    single?.FilePath);
            },
            Views.Menus.TrackContextMenuBuilder.LoadPlaylistsAsync,
            Views.Menus.TrackContextMenuBuilder.CreateAddToPlaylist(
                LocationTrackGrid,
                vm,
                selection.TrackIds));
    }
}
