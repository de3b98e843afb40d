/*
 * Backs the queue list view. It mirrors the selected queue items into a set of ids so the
 * selection survives the queue's items being replaced, and reselects matching rows once the
 * replace finishes. It subscribes to the playback and queue view models while loaded and
 * re-subscribes when the data context changes. Playback changes scroll to the active row when the
 * queue follows the playing song. Right-click builds either a group menu for header rows or a
 * track menu whose actions run against the selection captured at build time. Dropped tracks are
 * queued through the library view model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Views.Menus;
using MenuAction = PelvaZo.Presentation.ContextMenus.TrackMenuAction;

namespace PelvaZo.UI.Views.Controls;

public partial class QueuePanel : UserControl
{
    /// <summary>
    /// The playback and queue instances currently subscribed to, kept so exactly those can be
    /// unsubscribed on unload or a data context change.
    /// </summary>
    private PlaybackControlsViewModel? _observedPlayback;
    private QueueViewModel? _observedQueue;
    private readonly TrackMenuController _trackMenu;

    /// <summary>
    /// Set while the queue's items are being replaced, or while non-item rows
    /// are dropped from the selection, so those selection changes are not tracked.
    /// </summary>
    private bool _suspendSelectionTracking;

    /// <summary>
    /// Ids of selected queue items, kept apart from the ListView's own selection so they outlive a
    /// reload: ids {4, 7} selected before a replace reselect the rows with ids 4 and 7 afterwards.
    /// </summary>
    private readonly HashSet<int> _selectedQueueIds = [];

    public QueuePanel()
    {
        InitializeComponent();
        // The view model is fetched through the delegate each time, so the controller uses
        // whatever data context is current when the menu is used.
        _trackMenu = new TrackMenuController(
            QueueContextMenu,
            () => DataContext as MainWindowViewModel);
        // The keyboard fallback rebuilds the track menu from the current selection, as the
        // right-click path does.
        _trackMenu.AttachKeyboardFallback(
            QueueList,
            () =>
            {
                if (DataContext is MainWindowViewModel vm)
                {
                    RebuildTrackMenu(vm);
                }
            });
        DataContextChanged += QueuePanel_DataContextChanged;
        Loaded += QueuePanel_Loaded;
        Unloaded += QueuePanel_Unloaded;
    }

    private void QueuePanel_Loaded(object sender, RoutedEventArgs e)
    {
        WirePlaybackEvents();
    }

    private void QueuePanel_Unloaded(object sender, RoutedEventArgs e)
    {
        UnwirePlaybackEvents();
    }

    /// <summary>
    /// Unwiring first drops the old subscriptions and nulls the fields. Wiring then attaches to the
    /// new context, if it is a MainWindowViewModel.
    /// </summary>
    private void QueuePanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        UnwirePlaybackEvents();
        WirePlaybackEvents();
    }

    private void WirePlaybackEvents()
    {
        if (DataContext is MainWindowViewModel vm)
        {
            var playback = vm.Playback;
            // Returning here also skips the queue check, so the queue subscription is refreshed
            // only alongside a new playback instance.
            if (_observedPlayback == playback)
            {
                // Already wired.
                return;
            }
            _observedPlayback = playback;
            _observedPlayback.PropertyChanged += PlaybackOnPropertyChanged;
            // After UnwirePlaybackEvents the field is null, so this comparison passes and the
            // queue events are attached once.
            if (_observedQueue != vm.Queue)
            {
                UnwireQueueEvents();
                _observedQueue = vm.Queue;
                _observedQueue.ItemsReplacing += Queue_ItemsReplacing;
                _observedQueue.ItemsReplaced += Queue_ItemsReplaced;
            }
        }
    }

    private void UnwirePlaybackEvents()
    {
        if (_observedPlayback is not null)
        {
            _observedPlayback.PropertyChanged -= PlaybackOnPropertyChanged;
            _observedPlayback = null;
        }
        UnwireQueueEvents();
    }

    private void UnwireQueueEvents()
    {
        if (_observedQueue is not null)
        {
            _observedQueue.ItemsReplacing -= Queue_ItemsReplacing;
            _observedQueue.ItemsReplaced -= Queue_ItemsReplaced;
            _observedQueue = null;
        }
    }

    private void Queue_ItemsReplacing()
    {
        // While the collection is reset (Clear) the ListBox emits spurious
        // SelectionChanged events; suspend tracking until the replace (and
        // selection preservation) has settled.
        _suspendSelectionTracking = true;
    }

    private void Queue_ItemsReplaced()
    {
        try
        {
            // With no remembered ids there is nothing to restore, but the finally block still
            // resumes tracking and queues the scroll-follow.
            if (_selectedQueueIds.Count == 0)
            {
                return;
            }

            // Only queue items whose ids were remembered are reselected. Headers and separators
            // never match because they are filtered out by type.
            var restore = QueueList.Items.OfType<QueueItemViewModel>()
                .Where(i => _selectedQueueIds.Contains(i.Id))
                .ToList();
            foreach (var item in restore)
            {
                QueueList.SelectedItems.Add(item);
            }

            // Shrinks the set to ids still present. Example: remembered {4, 7} and the reloaded
            // list holds only 7, so row 7 is selected and the set becomes {7}.
            _selectedQueueIds.IntersectWith(restore.Select(i => i.Id));
        }
        finally
        {
            // Tracking resumes only after the restore, so the SelectionChanged events raised by
            // the Add calls above are ignored rather than recorded twice.
            _suspendSelectionTracking = false;
            FollowActiveItemAfterReload();
        }
    }

    /// <summary>
    /// While tracking is on, it mirrors selection changes into _selectedQueueIds and keeps non-item
    /// rows out of the selection.
    /// </summary>
    private void QueueList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suspendSelectionTracking)
        {
            return;
        }

        // Rows that are not queue items are removed from the selection again. Tracking is
        // suspended meanwhile, so the nested SelectionChanged raised by Remove returns early.
        var nonItems = e.AddedItems.Cast<object>().Where(i => i is not QueueItemViewModel).ToList();
        if (nonItems.Count > 0)
        {
            _suspendSelectionTracking = true;
            try
            {
                foreach (var item in nonItems)
                {
                    QueueList.SelectedItems.Remove(item);
                }
            }
            finally
            {
                _suspendSelectionTracking = false;
            }
        }

        // Removals are applied before additions, so an item that is both removed and added in one
        // event stays tracked.
        foreach (var item in e.RemovedItems.OfType<QueueItemViewModel>())
        {
            _selectedQueueIds.Remove(item.Id);
        }

        foreach (var item in e.AddedItems.OfType<QueueItemViewModel>())
        {
            _selectedQueueIds.Add(item.Id);
        }
    }

    /// <summary>
    /// Suppresses mouse-down handling on rows that are not queue items
    /// (group headers, separators) so they are not selected by a click.
    /// </summary>
    private void QueueRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem row && row.DataContext is not QueueItemViewModel)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Chooses which menu the right-click opens. A group header gets the group menu, and any other
    /// spot gets the track menu built from the selection.
    /// </summary>
    private void QueueList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // OriginalSource is the innermost element hit, so the walk up finds the row containing it.
        // The result is null when the click lands outside every row.
        var container = FindListViewItem(e.OriginalSource as DependencyObject);
        if (container?.DataContext is QueueGroupHeaderViewModel group)
        {
            _trackMenu.Clear();
            BuildGroupMenu(vm, group);
            return;
        }

        // Entry right-clicked: narrow the selection to it (a common playlist
        // surface behavior) and present the full playlist context menu.
        if (container?.DataContext is QueueItemViewModel entry && !container.IsSelected)
        {
            QueueList.SelectedItem = entry;
        }

        RebuildTrackMenu(vm);
    }

    private void RebuildTrackMenu(MainWindowViewModel vm)
    {
        // Only selected queue items that carry a track are offered, in display order. queueIds and
        // rows are built from the same list, so they line up entry for entry.
        var selected = TrackMenuController.SelectedInDisplayOrder<QueueItemViewModel>(QueueList, QueueList.SelectedItems)
            .Where(i => i.Track is not null)
            .ToList();
        var queueIds = selected.Select(i => i.Id).ToArray();
        var rows = selected
            .Select(i => new TrackMenuRow(
                i.Track!.Id,
                i.Track.IsFavorite,
                i.Track.UserRating,
                i.Track.FilePath,
                Track: null))
            .ToList();
        var queue = vm.Queue;
        // Queue-specific actions run against the captured ids and set them again inside the
        // handler, since onClosed clears them. Every other action goes to the shared handler with
        // the same rows.
        _trackMenu.Rebuild(
            TrackMenuActions.ToSelection(rows),
            Presentation.ContextMenus.TrackMenuSurface.Queue,
            TrackMenuActions.ToContext(
                vm,
                belongsToPlaylist: selected.Any(i => i.BelongsToPlaylist)),
            async (action, rating) =>
            {
                // Queue-specific rows act on the selection captured when
                // the menu was built.
                queue.SetContextItems(queueIds);
                switch (action)
                {
                    case MenuAction.PlayNow:
                        await queue.PlayNowContextCommand.ExecuteAsync(null);
                        break;
                    // MoveToTop is carried out by the queue's play-next command.
                    case MenuAction.MoveToTop:
                        await queue.PlayNextContextCommand.ExecuteAsync(null);
                        break;
                    case MenuAction.MoveUp:
                        await queue.MoveContextUpCommand.ExecuteAsync(null);
                        break;
                    case MenuAction.MoveDown:
                        await queue.MoveContextDownCommand.ExecuteAsync(null);
                        break;
                    case MenuAction.ToggleFavorite:
                        await queue.ToggleContextFavoritesCommand.ExecuteAsync(null);
                        break;
                    case MenuAction.SetRating:
                        // Only SetRating passes the rating the menu supplied. The other queue
                        // commands take no parameter.
                        await queue.SetContextRatingCommand.ExecuteAsync(rating);
                        break;
                    case MenuAction.MarkPlayed:
                        await queue.MarkContextPlayedCommand.ExecuteAsync(null);
                        break;
                    case MenuAction.MarkUnplayed:
                        await queue.MarkContextUnplayedCommand.ExecuteAsync(null);
                        break;
                    case MenuAction.Enrich:
                        await queue.EnrichContextCommand.ExecuteAsync(null);
                        break;
                    case MenuAction.RemoveFromQueue:
                        await queue.RemoveContextCommand.ExecuteAsync(null);
                        break;
                    case MenuAction.RemoveFromPlaylist:
                        await queue.RemoveContextFromPlaylistCommand.ExecuteAsync(null);
                        break;
                    default:
                        // Remaining actions use the common handling.
                        await TrackMenuActions.TryExecuteCommonAsync(vm, action, rating, rows);
                        break;
                }
            },
            extras: null,
            onOpened: () => queue.SetContextItems(queueIds),
            onClosed: queue.ClearContextItems);
    }

    /// <summary>
    /// Builds the group menu directly into QueueContextMenu. A header with no source playlist id
    /// leaves the menu empty.
    /// </summary>
    private void BuildGroupMenu(MainWindowViewModel vm, QueueGroupHeaderViewModel header)
    {
        QueueContextMenu.Items.Clear();
        // The property pattern checks that GroupSourcePlaylistId has a value and binds that value
        // to playlistId in one step.
        if (header is not { GroupSourcePlaylistId: { } playlistId })
        {
            return;
        }

        var queue = vm.Queue;
        // Play and Remove are disabled when writes are off, while Expand/Collapse stays usable.
        // The toggle label follows the header's current IsExpanded state.
        var play = new MenuItem
        {
            Header = "▶ Play Group Now",
            IsEnabled = vm.WritesEnabled,
        };
        play.Click += (_, _) => queue.PlayGroupNowCommand.ExecuteAsync(playlistId);

        var remove = new MenuItem
        {
            Header = "Remove Group",
            IsEnabled = vm.WritesEnabled,
        };
        remove.Click += (_, _) => queue.RemoveGroupCommand.ExecuteAsync(playlistId);

        var toggle = new MenuItem
        {
            Header = header.IsExpanded ? "Collapse Group" : "Expand Group",
        };
        toggle.Click += (_, _) => queue.ToggleGroupExpansionCommand.ExecuteAsync(playlistId);

        QueueContextMenu.Items.Add(play);
        QueueContextMenu.Items.Add(remove);
        QueueContextMenu.Items.Add(new Separator());
        QueueContextMenu.Items.Add(toggle);
    }

    /// <summary>
    /// Walks up to the nearest ListViewItem. Visuals use the visual parent and other elements use
    /// the logical parent, because content elements such as text runs are not visuals and have no
    /// visual parent.
    /// </summary>
    private static ListViewItem? FindListViewItem(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is ListViewItem item)
            {
                return item;
            }
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return null;
    }

    private void FollowActiveItemAfterReload()
    {
        // Queued at Background priority so the scroll runs after pending layout of the reloaded
        // rows. The follow setting is read when the callback runs, not when it is queued.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (DataContext is MainWindowViewModel vm && vm.Queue.TrackActiveSongInQueue)
            {
                ScrollToActiveItem();
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Scrolls only when the playing track or playing queue item changes and the queue is set to
    /// follow the active song.
    /// </summary>
    private void PlaybackOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PlaybackControlsViewModel.CurrentPlayingTrackId)
            && e.PropertyName != nameof(PlaybackControlsViewModel.CurrentPlayingQueueItemId))
        {
            return;
        }

        if (DataContext is not MainWindowViewModel vm || !vm.Queue.TrackActiveSongInQueue)
        {
            return;
        }

        // Deferred at Background priority like the reload path, so the scroll happens after
        // pending layout work on the dispatcher.
        Dispatcher.BeginInvoke(new System.Action(ScrollToActiveItem), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void QueueItem_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem container && container.DataContext is QueueItemViewModel item)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.Queue.SkipToItemCommand.ExecuteAsync(item.Id);
            }
        }
    }

    private void GroupHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is QueueGroupHeaderViewModel header)
        {
            if (header.GroupSourcePlaylistId != null && DataContext is MainWindowViewModel vm)
            {
                vm.Queue.ToggleGroupExpansionCommand.ExecuteAsync(header.GroupSourcePlaylistId.Value);
            }
        }
    }

    /// <summary>
    /// Offers a copy for a single TrackViewModel or a List&lt;TrackViewModel&gt; payload and no
    /// effect for anything else. Marking the event handled in both cases stops it from bubbling
    /// further.
    /// </summary>
    private void QueuePanel_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(typeof(TrackViewModel)) || e.Data.GetDataPresent(typeof(System.Collections.Generic.List<TrackViewModel>)))
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private async void QueuePanel_Drop(object sender, DragEventArgs e)
    {
        var dataContext = this.DataContext;
        var vm = dataContext as MainWindowViewModel;
        if (vm == null)
        {
            return;
        }

        // The list form is checked first. Each track is awaited in turn, so one queue command
        // finishes before the next track is sent.
        if (e.Data.GetDataPresent(typeof(System.Collections.Generic.List<TrackViewModel>)))
        {
            var tracks = (System.Collections.Generic.List<TrackViewModel>)e.Data.GetData(typeof(System.Collections.Generic.List<TrackViewModel>))!;
            foreach (var track in tracks)
            {
                await vm.Library.QueueTrackCommand.ExecuteAsync(track);
            }
        }
        else if (e.Data.GetDataPresent(typeof(TrackViewModel)))
        {
            var track = (TrackViewModel)e.Data.GetData(typeof(TrackViewModel))!;
            await vm.Library.QueueTrackCommand.ExecuteAsync(track);
        }
    }

    private void ScrollToActive_Click(object sender, RoutedEventArgs e)
    {
        ScrollToActiveItem();
    }

    /// <summary>
    /// Scrolls to the first row marked as the current item. If no row is marked, the list does not
    /// move.
    /// </summary>
    private void ScrollToActiveItem()
    {
        var active = QueueList.Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.IsCurrentItem);
        if (active is not null)
        {
            QueueList.ScrollIntoView(active);
        }
    }
}
