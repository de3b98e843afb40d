using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;
using System.ComponentModel;

using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

using PelvaZo.Presentation.ContextMenus;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views.Menus;

namespace PelvaZo.UI.Avalonia.Views.Controls;

/// <summary>
/// Queue panel with session controls, double-click to play, a row context menu, and group expand/collapse.
/// </summary>
public partial class QueuePanelControl : UserControl
{
    /// <summary>
    /// The PlaybackControlsViewModel instance whose PropertyChanged we're observing.
    /// Tracked so we can unsubscribe on DataContext change or detach.
    /// </summary>
    private PlaybackControlsViewModel? _observedPlayback;
    private PelvaZo.UI.Avalonia.ViewModels.QueueViewModel? _observedQueue;
    private QueueItemViewModel? _contextTarget;
    private QueueGroupHeaderViewModel? _contextHeader;

    /// <summary>
    /// True when the queue context menu has opened for the current right-click press; guards
    /// against opening it a second time from PointerReleased.
    /// </summary>
    private bool _contextMenuOpenedForPress;

    private HashSet<int>? _savedSelection;

    public QueuePanelControl()
    {
        this.InitializeComponent();
        QueueList.DoubleTapped += this.QueueList_DoubleTapped;
        QueueList.SelectionChanged += this.QueueList_SelectionChanged;

        QueueList.AddHandler(
            PointerPressedEvent,
            this.QueueList_PointerPressedTunnel,
            RoutingStrategies.Tunnel);
        QueueList.AddHandler(
            PointerReleasedEvent,
            this.QueueList_PointerReleasedTunnel,
            RoutingStrategies.Tunnel);
        QueueContextMenu.Opening += this.QueueContextMenu_Opening;

        this.DataContextChanged += this.QueuePanelControl_DataContextChanged;

        // Wire the playback VM's property-changed events to auto-scroll the queue.
        this.AttachedToVisualTree += (_, _) => this.WirePlaybackEvents();
        this.DetachedFromVisualTree += (_, _) => this.UnwirePlaybackEvents();
    }

    /// <summary>Scrolls the queue to the active item when "Now Playing" is clicked.</summary>
    private void ScrollToActive_Click(object? sender, RoutedEventArgs e)
    {
        this.ScrollToActiveItem();
    }

    /// <summary>
    /// Re-subscribes to the playback and queue events of the new DataContext, so the queue list
    /// follows the playing song when playback moves on by itself.
    /// </summary>
    private void QueuePanelControl_DataContextChanged(object? sender, EventArgs e)
    {
        // Unwire first, so the handlers of the previous view model are removed before the new one
        // is observed.
        this.UnwirePlaybackEvents();
        this.WirePlaybackEvents();
    }

    private void WirePlaybackEvents()
    {
        if (this.DataContext is MainWindowViewModel vm)
        {
            // The attach event and a DataContext change can both wire the same view model;
            // returning here keeps the handlers from being added twice.
            if (ReferenceEquals(this._observedPlayback, vm.Playback))
            {
                return;
            }

            this._observedPlayback = vm.Playback;
            this._observedPlayback.PropertyChanged += this.PlaybackOnPropertyChanged;
            // Queue events are wired only together with playback, so a view model whose Playback
            // is unchanged but whose Queue has been swapped keeps the old queue subscription.
            this._observedQueue = vm.Queue;
            this._observedQueue.ItemsReloading += this.Queue_ItemsReloading;
            this._observedQueue.ItemsReloaded += this.Queue_ItemsReloaded;
        }
    }

    private void UnwirePlaybackEvents()
    {
        if (this._observedPlayback is not null)
        {
            this._observedPlayback.PropertyChanged -= this.PlaybackOnPropertyChanged;
            this._observedPlayback = null;
        }

        if (this._observedQueue is not null)
        {
            this._observedQueue.ItemsReloading -= this.Queue_ItemsReloading;
            this._observedQueue.ItemsReloaded -= this.Queue_ItemsReloaded;
            this._observedQueue = null;
        }
    }

    /// <summary>
    /// The collection is cleared before it is re-filled, so the ListBox scrolls to the top and
    /// reports a null selection. Re-follow the active item once the new contents have been applied.
    /// </summary>
    private void FollowActiveItemAfterReload()
    {
        // Defer past the ListBox's own scroll/selection reset, which lands only after its
        // CollectionChanged handler has run.
        Dispatcher.UIThread.Post(
            () =>
            {
                if (this.DataContext is MainWindowViewModel vm && vm.Queue.TrackActiveSongInQueue)
                {
                    this.ScrollToActiveItem();
                }
            },
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Reacts to CurrentPlayingTrackId / CurrentPlayingQueueItemId changes by scrolling the list
    /// to the active row. Posted onto the UI thread at background priority.
    /// </summary>
    private void PlaybackOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(PlaybackControlsViewModel.CurrentPlayingTrackId)
                                or nameof(PlaybackControlsViewModel.CurrentPlayingQueueItemId)))
        {
            return;
        }

        // Checked when the change arrives, so switching Track Active off stops the list following
        // the song right away.
        if (this.DataContext is not MainWindowViewModel vm || !vm.Queue.TrackActiveSongInQueue)
        {
            // User has turned off auto-scroll; ignore the change so the list doesn't move on its own.
            return;
        }

        Dispatcher.UIThread.Post(this.ScrollToActiveItem, DispatcherPriority.Background);
    }

    /// <summary>
    /// Finds the QueueItemViewModel whose IsCurrentItem is true and brings it into view.
    /// Called by the auto-scroll subscription; safe to call when no playback is active.
    /// </summary>
    private void ScrollToActiveItem()
    {
        if (this.DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Only the first current item is used; group headers and separators are skipped.
        QueueItemViewModel? target = vm.Queue.Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.IsCurrentItem);
        if (target is null)
        {
            return;
        }

        this.QueueList.ScrollIntoView(target);
    }

    /// <summary>Double-click any queue item to start playback from that position.</summary>
    private async void QueueList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Control source || this.DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        ListBoxItem? listItem = source.FindAncestorOfType<ListBoxItem>();
        // Double-clicking a group header or separator does nothing.
        if (listItem?.DataContext is not QueueItemViewModel item)
        {
            return;
        }

        await vm.Queue.SkipToItemCommand.ExecuteAsync(item.Id);
        // Set only after the command finishes, so routing has already moved on and this assignment
        // has no effect on it.
        e.Handled = true;
    }

    /// <summary>Only QueueItemViewModels may be selected; drop any other selected type.</summary>
    private void QueueList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        IList? items = this.QueueList.SelectedItems;
        if (items is null)
        {
            return;
        }

        // Only newly added items are checked, because anything selected earlier already passed
        // this filter. They are copied first: removing one from the selection changes AddedItems.
        foreach (object? added in e.AddedItems.Cast<object?>().ToList())
        {
            if (added is not QueueItemViewModel)
            {
                items.Remove(added);
            }
        }
    }

    /// <summary>
    /// The queue collection is about to be repopulated. Snapshot the selection by Id so it can
    /// be restored on the re-created items once the reload has finished.
    /// </summary>
    private void Queue_ItemsReloading()
    {
        // Runs before the collection is cleared, because the clear empties the ListBox selection.
        // Rows are matched by Id since the reload builds new item instances, so reference equality
        // would never find the old ones.
        this._savedSelection = this.QueueList.SelectedItems?
            .OfType<QueueItemViewModel>()
            .Select(i => i.Id)
            .ToHashSet();
    }

    private void Queue_ItemsReloaded()
    {
        // Following the active item is posted at background priority, so the selection restore
        // below runs before it, not after.
        this.FollowActiveItemAfterReload();
        HashSet<int>? saved = this._savedSelection;
        // The snapshot is consumed once; clearing it keeps a later reload without a matching
        // ItemsReloading from restoring a stale selection.
        this._savedSelection = null;
        // Nothing was selected before the reload, or the queue was unwired in between; leave the
        // fresh selection empty.
        if (saved is null || saved.Count == 0 || this._observedQueue is null)
        {
            return;
        }

        IList? listSelection = this.QueueList.SelectedItems;
        if (listSelection is null)
        {
            return;
        }

        foreach (QueueItemViewModel item in this._observedQueue.Items.OfType<QueueItemViewModel>())
        {
            if (saved.Contains(item.Id))
            {
                // Ids absent from the new items are dropped silently. Adding raises
                // SelectionChanged, and the type filter there keeps only queue items.
                listSelection.Add(item);
            }
        }
    }

    /// <summary>
    /// Tunnel-phase PointerPressed: on right-click, remembers the queue item or group header under
    /// the pointer. A queue item that is not yet selected becomes the single selection; an item
    /// that is already selected keeps the existing multi-selection so the menu can act on all of it.
    /// </summary>
    private void QueueList_PointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(this.QueueList);
        if (!point.Properties.IsRightButtonPressed)
        {
            return;
        }

        // Reset for every right-press, so a target or header left over from an earlier press
        // cannot feed this menu.
        this._contextMenuOpenedForPress = false;
        this._contextTarget = null;
        this._contextHeader = null;

        Visual? sourceVisual = e.Source as Visual;
        // The true argument includes the source itself, so a press landing directly on a
        // ListBoxItem still resolves.
        ListBoxItem? item = sourceVisual?.FindAncestorOfType<ListBoxItem>(true);

        if (item?.DataContext is QueueItemViewModel queueItem)
        {
            this._contextTarget = queueItem;
            // Right-clicking inside an existing multi-selection must not collapse it, or multi-row
            // actions could never be reached from the menu.
            if (!item.IsSelected)
            {
                this.QueueList.SelectedItem = queueItem;
            }
        }
        else if (item?.DataContext is QueueGroupHeaderViewModel groupHeader)
        {
            this._contextHeader = groupHeader;
        }
    }

    /// <summary>
    /// Tunnel-phase PointerReleased: after a right-click on a queue item or group header, opens
    /// the context menu if it has not already opened for this press.
    /// </summary>
    private void QueueList_PointerReleasedTunnel(object? sender, PointerReleasedEventArgs e)
    {
        // Only a right-button press that found a queue row or group header reaches the fallback
        // open. Presses on empty space or the up-next separator end here.
        if (e.InitialPressMouseButton != MouseButton.Right || (this._contextTarget is null && this._contextHeader is null))
        {
            return;
        }

        // Deferred so the ContextMenu's own open on the same gesture runs first; the flag and
        // IsOpen checks below then stop a second open.
        Dispatcher.UIThread.Post(
            () =>
            {
                if (!this._contextMenuOpenedForPress && !this.QueueContextMenu.IsOpen)
                {
                    // Checked again because the state may have changed between posting and
                    // running.
                    if (this._contextTarget is not null || this._contextHeader is not null)
                    {
                        this.QueueContextMenu.Open(this.QueueList);
                    }
                }
            },
            DispatcherPriority.Background);
    }

    private void QueueContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm)
        {
            e.Cancel = true;
            return;
        }

        QueueGroupHeaderViewModel? header = this._contextHeader;
        // The header menu appears only when the group carries a source playlist id. A header with
        // no id falls through, and with no row target the open is cancelled.
        if (header?.GroupSourcePlaylistId is int playlistId)
        {
            // Marked before the menu is built, so the deferred release handler will not open it a
            // second time.
            this._contextMenuOpenedForPress = true;
            this.BuildGroupHeaderMenu(vm, header, playlistId);
            return;
        }

        if (this._contextTarget is null)
        {
            e.Cancel = true;
            return;
        }

        // A null SelectedItems is treated as empty, so the clicked row becomes the only target
        // below.
        List<QueueItemViewModel> selected = (this.QueueList.SelectedItems ?? new System.Collections.ArrayList())
            .OfType<QueueItemViewModel>()
            .ToList();
        if (selected.Count == 0)
        {
            // Falls back to the right-clicked row when nothing is selected, so an open menu always
            // has at least one item.
            selected.Add(this._contextTarget);
        }

        this._contextMenuOpenedForPress = true;
        this.BuildQueueContextMenu(vm, selected);
    }

    private void BuildQueueContextMenu(MainWindowViewModel vm, List<QueueItemViewModel> selected)
    {
        PelvaZo.UI.Avalonia.ViewModels.QueueViewModel queue = vm.Queue;
        queue.SetContextItems(selected);
        // Reads back from the queue rather than using the list passed in, because SetContextItems
        // may filter it; an empty result leaves the menu unpopulated.
        IReadOnlyList<QueueItemViewModel> items = queue.ContextItems;
        if (items.Count == 0)
        {
            return;
        }

        // Rows without a track still count toward single and belongsToPlaylist, but not toward the
        // track ids used for favourites, ratings, re-enrichment and add-to-playlist.
        var selectionTracks = items.Where(i => i.Track is not null).ToList();
        TrackMenuSelection selection = TrackMenuSelection.From(selectionTracks.Select(i => (i.Track!.Id, i.Track!.IsFavorite, i.Track!.UserRating)));

        // Single-item actions only apply when exactly one row is targeted.
        QueueItemViewModel? single = items.Count == 1 ? items[0] : null;
        // The playlist-related entry applies if any targeted row belongs to a playlist, not only
        // when all of them do.
        bool belongsToPlaylist = items.Any(i => i.BelongsToPlaylist);

        TrackContextMenuBuilder.Populate(
            this.QueueContextMenu,
            selection,
            TrackMenuSurface.Queue,
            TrackContextMenuBuilder.CreateContext(vm, false, belongsToPlaylist, false),
            async (action, rating) =>
            {
                // Sets the context again on each click, because another menu opening in the
                // meantime may have replaced the queue's context items.
                queue.SetContextItems(items);
                switch (action)
                {
                    case TrackMenuAction.PlayNow:
                        await queue.PlayNowContextCommand.ExecuteAsync(null);
                        break;
                    case TrackMenuAction.PlayNext:
                        await queue.PlayNextContextCommand.ExecuteAsync(null);
                        break;
                    case TrackMenuAction.MoveUp:
                        await queue.MoveContextUpCommand.ExecuteAsync(null);
                        break;
                    case TrackMenuAction.MoveDown:
                        await queue.MoveContextDownCommand.ExecuteAsync(null);
                        break;
                    case TrackMenuAction.ToggleFavorite:
                        await queue.ToggleContextFavoritesCommand.ExecuteAsync(null);
                        break;
                    case TrackMenuAction.Rate:
                        await queue.SetContextRatingCommand.ExecuteAsync(rating);
                        break;
                    case TrackMenuAction.MarkPlayed:
                        await queue.MarkContextPlayedCommand.ExecuteAsync(null);
                        break;
                    case TrackMenuAction.MarkUnplayed:
                        await queue.MarkContextUnplayedCommand.ExecuteAsync(null);
                        break;
                    case TrackMenuAction.Enrich:
                        await queue.EnrichContextCommand.ExecuteAsync(null);
                        break;
                    case TrackMenuAction.ReEnrich:
                    {
                        // Re-enrichment runs through the library's context tracks.
                        vm.Library.SetContextTrackIds(selection.TrackIds, selection.AllFavorite);
                        (vm.Library.ReEnrichContextTracksCommand as ICommand)!.Execute(null);
                        break;
                    }

                    case TrackMenuAction.Reveal:
                        // Actions tied to one row do nothing silently when several rows are
                        // targeted.
                        if (single is not null)
                        {
                            queue.RevealInFolderCommand.Execute(single.Id);
                        }

                        break;
                    case TrackMenuAction.Details:
                        if (single is not null)
                        {
                            queue.ViewTrackDetailsCommand.Execute(single.Id);
                        }

                        break;
                    case TrackMenuAction.ShowInLibrary:
                        if (single is not null)
                        {
                            queue.ShowInLibraryCommand.Execute(single.Id);
                        }

                        break;
                    case TrackMenuAction.RemoveFromQueue:
                        await queue.RemoveContextCommand.ExecuteAsync(null);
                        break;
                    case TrackMenuAction.RemoveFromPlaylist:
                        await queue.RemoveContextFromPlaylistCommand.ExecuteAsync(null);
                        break;
                }
            },
            TrackContextMenuBuilder.LoadPlaylistsAsync,
            TrackContextMenuBuilder.CreateAddToPlaylist(this.QueueList, vm, selection.TrackIds));
    }

    private void BuildGroupHeaderMenu(MainWindowViewModel vm, QueueGroupHeaderViewModel header, int playlistId)
    {
        PelvaZo.UI.Avalonia.ViewModels.QueueViewModel queue = vm.Queue;
        // Play and remove follow the write switch; expand and collapse stay enabled because they
        // only change the view.
        bool writes = vm.WritesEnabled;

        this.QueueContextMenu.ItemsSource = new List<Control>
        {
            Item("▶ Play Group Now", queue.PlayGroupNowCommand, playlistId, writes),
            Item("Remove Group from Queue", queue.RemoveGroupCommand, playlistId, writes),
            new Separator(),
            Item(header.IsExpanded ? "Collapse Group" : "Expand Group", queue.ToggleGroupExpansionCommand, playlistId, true),
        };
    }

    /// <summary>Builds one group-menu item with its command and command parameter.</summary>
    private static MenuItem Item(string header, ICommand command, object parameter, bool enabled) =>
        new()
        {
            Header = header,
            Command = command,
            CommandParameter = parameter,
            IsEnabled = enabled,
        };
}
