/*
 * Wires a details view's track grid to the shared track context menu. A tunneling pointer handler
 * makes right-click pick the row under the pointer, and the selected tracks are collected in
 * on-screen order. Populate hands those tracks to TrackContextMenuBuilder along with the main view
 * model, whose Library context track ids must be set before any Library command runs.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ContextMenus;
using PelvaZo.UI.Avalonia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.Avalonia.Views.Menus;

/// <summary>
/// Track grid menu for album/artist/track details.
/// </summary>
internal static class DetailsTrackMenu
{
    public static MainWindowViewModel? ResolveMainViewModel() => App.Services?.GetService<MainWindowViewModel>();

    /// <summary>Right-click selects the row unless it is already selected.</summary>
    public static void AttachRightClickSelection<TRow>(DataGrid grid)
        where TRow : class =>
        grid.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(grid).Properties.IsRightButtonPressed) return;
            var row = (e.Source as global::Avalonia.Visual)?.FindAncestorOfType<DataGridRow>(true);
            // An already selected row is left alone, so right-clicking inside a multi-row
            // selection keeps the whole selection.
            if (row?.DataContext is not TRow vm || row.IsSelected) return;
            grid.SelectedItem = vm;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

    public static IReadOnlyList<Track> GetSelectedTracks(DataGrid grid)
    {
        var selected = grid.SelectedItems?.OfType<Track>().ToHashSet() ?? [];
        // Walks the view rather than SelectedItems so the result follows the grid's current sort:
        // with rows shown A, B, C and C then A selected, the result is A, C.
        return grid.CollectionView?.OfType<Track>().Where(selected.Contains).ToArray() ?? [];
    }

    public static void Populate(
        Control anchor,
        ContextMenu menu,
        CancelEventArgs e,
        IReadOnlyList<Track> tracks)
    {
        // Cancelling stops an empty menu from opening when there is no selection or no view model.
        if (ResolveMainViewModel() is not { } vm || tracks.Count == 0)
        {
            e.Cancel = true;
            return;
        }

        var ids = tracks.Select(t => t.Id).ToList();
        var allFavorite = tracks.All(t => t.IsFavorite);
        var selection = TrackMenuSelection.From(
            tracks.Select(t => (t.Id, t.IsFavorite, t.UserRating)));

        // Single-track actions get an id and path only when exactly one track is selected;
        // otherwise they receive null.
        Track? single = tracks.Count == 1 ? tracks[0] : null;

        vm.Library.SetContextTrackIds(ids, allFavorite);
        TrackContextMenuBuilder.Populate(
            menu,
            selection,
            TrackMenuSurface.Details,
            TrackContextMenuBuilder.CreateContext(vm),
            async (action, rating) =>
            {
                // Set again at click time because the Library keeps one shared context set, which
                // another menu may have replaced since this one opened.
                vm.Library.SetContextTrackIds(ids, allFavorite);
                await TrackContextMenuBuilder.TryExecuteCommonAsync(
                    anchor,
                    vm,
                    action,
                    rating,
                    single?.Id,
                    single?.FilePath);
            },
            TrackContextMenuBuilder.LoadPlaylistsAsync,
            TrackContextMenuBuilder.CreateAddToPlaylist(anchor, vm, selection.TrackIds));
    }
}
