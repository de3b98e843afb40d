using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views.Menus;
using PelvaZo.Presentation.ContextMenus;
using System.ComponentModel;
using System.Linq;

namespace PelvaZo.UI.Avalonia.Views;

public partial class LibraryByAlbumView : UserControl
{
    // Resolved captured target for the open album-card context menu.
    private AlbumCardViewModel? _contextCard;

    public LibraryByAlbumView()
    {
        InitializeComponent();
        AlbumTrackGrid.DoubleTapped += AlbumTrackGrid_DoubleTapped;
        // Tunnel routing runs before the grid's own pointer handling, so the row is selected
        // before the context menu opens.
        AlbumTrackGrid.AddHandler(InputElement.PointerPressedEvent,
            TrackGrid_PointerPressedTunnel, RoutingStrategies.Tunnel);
        // Resolve the right-clicked album card during preview so the context
        // menu's Opening handler targets the row that was right-clicked (the
        // cross-frame equivalent of the WPF v3 bubbled handler).
        AlbumList.AddHandler(InputElement.PointerPressedEvent,
            AlbumList_PointerPressedTunnel, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Scrolls the currently-playing track into view in the album detail track list.
    /// Called by MainWindow when the playing track changes AND the album detail is open.
    /// </summary>
    public void ScrollPlayingTrackIntoView(int trackId)
    {
        // Does nothing when there are no items or the track is not in this album's list.
        var track = AlbumTrackGrid.ItemsSource?.OfType<TrackViewModel>()
            .FirstOrDefault(t => t.Id == trackId);
        if (track is not null)
            AlbumTrackGrid.ScrollIntoView(track, null);
    }

    // Resolve which album card a right-click hit, during tunnel, and pre-
    // select it before the menu opens (WPF v3 row-right-click parity).
    private void AlbumList_PointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(AlbumList).Properties.IsRightButtonPressed) return;
        var item = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true);
        _contextCard = (item as StyledElement)?.DataContext as AlbumCardViewModel;
        // A right-press outside any card leaves _contextCard null, and Opening then cancels the
        // menu.
        if (_contextCard is null) return;
        // A right-click inside an existing selection keeps it, so the menu acts on the whole
        // group. A click elsewhere selects only that card.
        if (!item!.IsSelected)
        {
            AlbumList.SelectedItems?.Clear();
            AlbumList.SelectedItems?.Add(_contextCard);
        }
    }

    private void AlbumContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        var vm = Vm;
        // The menu needs a card resolved by a right-press; otherwise it does not open.
        if (vm is null || _contextCard is null) { e.Cancel = true; return; }

        // Snapshot the selection so bulk commands act on it. Resolve into
        // ContextAlbums so the library-menu request + bulk helpers agree
        // (WPF v3 OpenContextMenu parity).
        var selected = AlbumList.SelectedItems?.OfType<AlbumCardViewModel>().ToHashSet()
                       ?? new System.Collections.Generic.HashSet<AlbumCardViewModel>();
        // Targets follow the grid's album order, not the selection order, so ctx[0] is the first
        // selected card in grid order. Selected cards missing from Albums are dropped.
        var targets = vm.Library.AlbumGrid.Albums
            .Where(selected.Contains).ToArray();

        // Cancels when nothing is selected or no selected card is in the album list.
        if (targets.Length == 0) { e.Cancel = true; return; }

        vm.Library.ContextAlbums = targets;

        var count = targets.Length;
        var multi = count > 1;

        // Headers are rewritten on each opening so single and multi wording never carries over
        // between opens.
        AlbumPlayNowItem.Header = multi ? $"▶ Play {count} Albums Now" : "▶ Play Now";
        AlbumPlayNextItem.Header = multi ? $"⏭ Play {count} Albums Next" : "⏭ Play Next";
        AlbumQueueItem.Header = multi ? $"+ Queue {count} Albums" : "+ Add to Queue";
        AlbumEnrichItem.Header = multi ? $"🔄 Enrich {count} Albums…" : "🔄 Enrich All Tracks…";
        AlbumRemoveItem.Header = multi ? $"🗑 Remove {count} Albums from Library…" : "🗑 Remove Album from Library…";

        var writable = vm.WritesEnabled;
        var local = vm.IsLocalMode;

        AlbumPlayNowItem.IsEnabled = writable;
        AlbumPlayNextItem.IsEnabled = writable;
        AlbumQueueItem.IsEnabled = writable;

        // Local-only items are hidden outside local mode, while play and queue items stay visible
        // but disabled when writes are off.
        AlbumEnrichItem.IsVisible = local;
        AlbumRemoveItem.IsVisible = local;
        AlbumSeparatorEnrich.IsVisible = local;
        AlbumSeparatorRemove.IsVisible = local;

        // Single-album action — disabled for a multi-album bulk (v3 parity).
        AlbumDetailsItem.IsEnabled = !multi;
    }

    // DO NOT clear ContextAlbums on Closed synchronously (WPF v3 race guard):
    // ShowOptions fires Closed synchronously before rebuilding the new menu's
    // children, so clearing here would wipe the snapshot Play Now/Next/Queue/
    // Enrich/Remove read off. Defer, only if no new menu opened meanwhile.
    private void AlbumContextMenu_Closed(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        // Capture the array now, because the deferred check compares against this exact instance.
        var snapshot = vm.Library.ContextAlbums;
        // Background priority lets pending input and the next menu's Opening run before the clear.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Clear only if ContextAlbums still holds the same array, so a menu opened before this
            // posted callback runs keeps its new snapshot.
            if (ReferenceEquals(vm.Library.ContextAlbums, snapshot))
                vm.Library.ContextAlbums = null;
        }, global::Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>Album this menu acts on: first captured context album, else right-clicked card.</summary>
    private AlbumCardViewModel? ContextTarget() =>
        Vm?.Library.ContextAlbums is { Count: > 0 } ctx ? ctx[0] : _contextCard;

    // Album-level actions run on the snapshot captured in ContextAlbums
    // during Opening, or the right-clicked card as fallback — never the
    // stale SelectedAlbum (WPF v3 RunAlbumCommand parity).
    private async System.Threading.Tasks.Task RunAlbumCommandAsync(
        System.Func<LibraryViewModel, AlbumCardViewModel, System.Threading.Tasks.Task> run)
    {
        try
        {
            // Does nothing when there is no view model or target. Callers discard this task, so
            // exceptions are caught here.
            if (Vm is { } vm && ContextTarget() is { } target)
                await run(vm.Library, target);
        }
        catch (System.Exception) { }
    }

    private void AlbumPlayNow_Click(object? sender, RoutedEventArgs e)
        => _ = RunAlbumCommandAsync((l, a) => l.PlayNowAlbumCommand.ExecuteAsync(a));
    private void AlbumPlayNext_Click(object? sender, RoutedEventArgs e)
        => _ = RunAlbumCommandAsync((l, a) => l.PlayNextAlbumCommand.ExecuteAsync(a));
    private void AlbumQueue_Click(object? sender, RoutedEventArgs e)
        => _ = RunAlbumCommandAsync((l, a) => l.QueueAlbumCommand.ExecuteAsync(a));
    private void AlbumEnrich_Click(object? sender, RoutedEventArgs e)
        => _ = RunAlbumCommandAsync((l, a) => l.EnrichAlbumCommand.ExecuteAsync(a));
    private void AlbumRemove_Click(object? sender, RoutedEventArgs e)
        => _ = RunAlbumCommandAsync((l, a) => l.RemoveAlbumCommand.ExecuteAsync(a));
    private void AlbumDetails_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && ContextTarget() is { } target)
            vm.Library.ViewAlbumDetailsCommand.Execute(target);
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    // Double-click a card (the card border) to select that album — the track
    // grid handles its own row DoubleTapped.
    private void AlbumCard_DoubleTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            if (sender is Border { DataContext: AlbumCardViewModel card }
                && Vm is { } vm)
            {
                vm.Library.AlbumGrid.SelectAlbumCommand.Execute(card);
            }
        }
        catch (System.Exception) { }
    }

    // Album details track grid: double-tap plays the selected track.
    private void AlbumTrackGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            if (AlbumTrackGrid.SelectedItem is TrackViewModel track && Vm is { } vm)
                vm.Library.PlayNowTrackCommand.Execute(track);
        }
        catch (System.Exception) { }
    }

    private void AlbumTrackGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        SyncTrackSelection();
    }

    private void SyncTrackSelection()
    {
        var library = Vm?.Library;
        if (library is null) return;
        var selected = AlbumTrackGrid.SelectedItems.OfType<TrackViewModel>().ToHashSet();
        // Every library track is updated, so tracks not shown in this grid are marked unselected.
        foreach (var track in library.Tracks)
            track.IsSelected = selected.Contains(track);
        library.SelectedTrack = AlbumTrackGrid.SelectedItem as TrackViewModel;
    }

    private void TrackGrid_PointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(AlbumTrackGrid).Properties.IsRightButtonPressed) return;
        var row = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true);
        // As with album cards, an already-selected row keeps the multi-selection; an unselected
        // row becomes the only selection.
        if ((row as StyledElement)?.DataContext is TrackViewModel track
            && !row!.IsSelected)
        {
            AlbumTrackGrid.SelectedItem = track;
        }
    }

    private void TrackContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        if (Vm is not { } vm || sender is not ContextMenu menu)
        {
            e.Cancel = true;
            return;
        }

        var selected = AlbumTrackGrid.SelectedItems.OfType<TrackViewModel>().ToHashSet();
        var view = AlbumTrackGrid.CollectionView;
        // CollectionView order keeps the grid's current sort and filter. Selected tracks filtered
        // out of the view are left out.
        TrackViewModel[] tracks = view?.OfType<TrackViewModel>().Where(selected.Contains).ToArray()
            ?? [];

        if (tracks.Length == 0)
        {
            e.Cancel = true;
            return;
        }

        vm.Library.SetContextTracks(tracks);
        var snapshot = TrackMenuSelection.From(tracks.Select(t => (t.Id, t.IsFavorite, t.UserRating)));
        // Id and file path are passed only for a single track; for several tracks both are null.
        var single = tracks.Length == 1 ? tracks[0] : null;
        TrackContextMenuBuilder.Populate(
            menu,
            snapshot,
            TrackMenuSurface.Library,
            TrackContextMenuBuilder.CreateContext(vm),
            execute: async (action, rating) =>
            {
                // The context tracks are set again when the action runs, since another menu may
                // have replaced them after this one opened.
                vm.Library.SetContextTracks(tracks);
                await TrackContextMenuBuilder.TryExecuteCommonAsync(
                    AlbumTrackGrid, vm, action, rating, single?.Id, single?.FilePath);
            },
            loadPlaylists: TrackContextMenuBuilder.LoadPlaylistsAsync,
            addToPlaylist: TrackContextMenuBuilder.CreateAddToPlaylist(AlbumTrackGrid, vm, snapshot.TrackIds));
    }
}
