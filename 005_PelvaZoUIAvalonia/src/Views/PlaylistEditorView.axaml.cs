/*
 * Hosts the playlist editor's track grid and turns grid gestures into calls on the PlaylistEditor
 * and Library parts of the window's MainWindowViewModel. A double-tap plays from the selected
 * track. A right-click first moves the selection onto the clicked row, and the context menu then
 * acts on the whole selection in view order. Drag feedback, the Move Up and Move Down menu
 * actions, and the menu context all share CanReorderTracks, so they agree on when reordering is
 * allowed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ContextMenus;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views.Menus;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;
using System.Linq;

namespace PelvaZo.UI.Avalonia.Views;

public partial class PlaylistEditorView : UserControl
{
    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    private PlaylistTrackViewModel? SelectedTrack =>
        TrackGrid.SelectedItem as PlaylistTrackViewModel;

    public PlaylistEditorView()
    {
        InitializeComponent();
        TrackGrid.DoubleTapped += TrackGrid_DoubleTapped;
        // A tunnel handler runs before the grid's own pointer handling, so the selection is
        // already updated when the context menu opens.
        TrackGrid.AddHandler(
            PointerPressedEvent,
            TrackGrid_PointerPressedTunnel,
            RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DropEvent, TrackGrid_Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, TrackGrid_DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void TrackGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (SelectedTrack is { } track)
            Vm?.PlaylistEditor.PlayFromTrackCommand.Execute(track.TrackId);
    }

    private void TrackGrid_PointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(TrackGrid).Properties.IsRightButtonPressed)
            return;

        // Passing true lets the search match the source itself as well as its ancestors, so a
        // click anywhere inside a row finds that row.
        var row = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true);
        // An already selected row is left alone, so right-clicking inside a multi-selection keeps
        // every selected row for the menu.
        if (row?.DataContext is PlaylistTrackViewModel clicked && !row.IsSelected)
            TrackGrid.SelectedItem = clicked;
    }

    private void TrackGrid_DragOver(object? sender, DragEventArgs e)
    {
        // Showing Move only when reordering is allowed tells the user up front whether a drop can
        // reorder the list.
        e.DragEffects = CanReorderTracks()
            ? DragDropEffects.Move
            : DragDropEffects.None;
    }

    private void TrackGrid_Drop(object? sender, DragEventArgs e)
    {
    }

    private void TrackContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        var vm = Vm;
        if (vm is null || sender is not ContextMenu menu)
        {
            e.Cancel = true;
            return;
        }

        // Rows are taken in the view's order rather than the order they were selected. Selecting
        // the third row and then the first gives ids for the first row, then the third.
        var selected = TrackGrid.SelectedItems
            .OfType<PlaylistTrackViewModel>()
            .ToHashSet();
        var rows = vm.PlaylistEditor.TracksView.Cast<PlaylistTrackViewModel>()
            .Where(selected.Contains)
            .ToArray();
        // With no selected rows in the view, the menu is cancelled instead of opening empty.
        if (rows.Length == 0)
        {
            e.Cancel = true;
            return;
        }

        var ids = rows.Select(r => r.TrackId).ToArray();
        // A row without a loaded Track counts as not a favourite and as having no rating.
        var selection = TrackMenuSelection.From(rows.Select(r => (r.TrackId, r.Track?.IsFavorite ?? false, r.Track?.UserRating)));
        var single = rows.Length == 1 ? rows[0] : null;

        TrackContextMenuBuilder.Populate(
            menu,
            selection,
            TrackMenuSurface.PlaylistEditor,
            TrackContextMenuBuilder.CreateContext(vm, CanReorderTracks(), false, false),
            async (action, rating) =>
            {
                switch (action)
                {
                    case TrackMenuAction.PlayNow:
                        // Play Now is ignored unless exactly one track is selected.
                        if (ids.Length == 1)
                            await vm.PlaylistEditor.PlayFromTrackCommand.ExecuteAsync(ids[0]);
                        break;
                    case TrackMenuAction.MoveUp:
                        if (!EnsureTrackReorderingAvailable())
                            break;

                        // Negative one moves the selected tracks one place up, and one moves them
                        // one place down.
                        await vm.PlaylistEditor.MoveTracksAsync(ids, -1);
                        break;
                    case TrackMenuAction.MoveDown:
                        if (!EnsureTrackReorderingAvailable())
                            break;

                        await vm.PlaylistEditor.MoveTracksAsync(ids, 1);
                        break;
                    case TrackMenuAction.RemoveFromPlaylist:
                        await vm.PlaylistEditor.RemoveTracksAsync(ids);
                        break;
                    default:
                        // The library commands act on these context ids, so they must be set
                        // before the shared handler runs.
                        vm.Library.SetContextTrackIds(ids, selection.AllFavorite);
                        await TrackContextMenuBuilder.TryExecuteCommonAsync(
                            TrackGrid,
                            vm,
                            action,
                            rating,
                            single?.TrackId,
                            single?.Track?.FilePath);
                        break;
                }
            },
            TrackContextMenuBuilder.LoadPlaylistsAsync,
            TrackContextMenuBuilder.CreateAddToPlaylist(TrackGrid, vm, selection.TrackIds));
    }

    private bool CanReorderTracks()
        => (Vm?.WritesEnabled ?? false) && Vm!.PlaylistEditor.TracksView.SortDescriptions.Count == 0;

    private bool EnsureTrackReorderingAvailable()
    {
        if (CanReorderTracks())
            return true;

        // A warning explains why a menu move did nothing, rather than failing silently.
        App.Services.GetRequiredService<INotificationService>()
            .Show(
                "Track reordering is only available in playlist order. Clear the active column sort to reorder tracks again.",
                NotificationType.Warning,
                3000);
        return false;
    }
}
