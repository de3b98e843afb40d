using PelvaZo.Presentation.ContextMenus;
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Views.Menus;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelvaZo.UI.Views;

/// <summary>
/// Interaction logic for LibraryByAlbumView.xaml
/// </summary>
public partial class LibraryByAlbumView : UserControl
{
    /// <summary>
    /// The album track list's context menu — see
    /// <see cref="TrackMenuController"/>
    /// </summary>
    private readonly TrackMenuController _trackMenu;

    /// <summary>
    /// Constructs a new <see cref="LibraryByAlbumView"/>
    /// </summary>
    public LibraryByAlbumView()
    {
        InitializeComponent();
        // The menu reads the view model through a lambda rather than a captured value, so it
        // follows later DataContext changes.
        _trackMenu = new TrackMenuController(AlbumTrackContextMenu, () => DataContext as MainWindowViewModel);
        // Lets a menu opened from the keyboard rebuild itself, since that path never passes
        // through the right-button handler below.
        _trackMenu.AttachKeyboardFallback(AlbumTrackListView, RebuildMenu);
        // The album menu is the item style's; the markup compiler connects no handlers inside a
        // style's setter values, so they are hooked here.
        var albumMenu = (ContextMenu)AlbumListBox.ItemContainerStyle.Setters.OfType<Setter>()
            .Single(s => s.Property == ContextMenuProperty).Value;
        albumMenu.Opened += AlbumContextMenu_Opened;
        albumMenu.Closed += AlbumContextMenu_Closed;
        albumMenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(AlbumMenuItem_Click));
    }

    /// <summary>
    /// Scrolls the album track list so the track with the given Id is in view (leaving the
    /// selection where it is)
    /// </summary>
    /// <param name="trackId">The Id of the track to scroll into view</param>
    public void ScrollPlayingTrackIntoView(int trackId)
    {
        var track = AlbumTrackListView.Items.OfType<TrackViewModel>()
            .FirstOrDefault(t => t.Id == trackId);
        if (track != null)
        {
            AlbumTrackListView.ScrollIntoView(track);
        }
    }

    /// <summary>
    /// Right-clicking an item that isn't already selected selects it first, so the context menu
    /// acts on what the user pointed at rather than whatever was selected before.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">Event data for the event.</param>
    private void AlbumListBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its ListBoxItem. This ends at null when the click
        // misses every item, such as on empty list space.
        DependencyObject? d;
        for (d = e.OriginalSource as DependencyObject;
             d != null && d is not ListBoxItem;
             d = VisualTreeHelper.GetParent(d))
        {
        }

        if (d is ListBoxItem { IsSelected: false } item)
        {
            // An unselected item replaces the whole selection. An item that is already selected
            // keeps the existing multi-selection, so the menu acts on all of it.
            AlbumListBox.SelectedItem = item.DataContext;
        }
    }

    /// <summary>
    /// Stores the selected albums (in display order) as the menu's context albums, plus sets the
    /// singular/plural header counts and the single-only item's enabled state.
    /// </summary>
    /// <param name="sender">The object that raised the event (the context menu).</param>
    /// <param name="e">Event data for the event.</param>
    private void AlbumContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Filtering Items by SelectedItems keeps the albums in display order; SelectedItems on its
        // own is in click order.
        vm.Library.ContextAlbums = AlbumListBox.Items.OfType<AlbumCardViewModel>()
            .Where(album => AlbumListBox.SelectedItems.Contains(album))
            .ToArray();
        int count = vm.Library.ContextAlbums.Count;

        // Only tagged MenuItems are collected, so Separators and untagged items are skipped. Two
        // items sharing a Tag would make ToDictionary throw.
        var actions = menu.Items.OfType<MenuItem>()
            .Where(item => item.Tag is string)
            .ToDictionary(item => (string)item.Tag);
        void SetHeaders(string tag, string single, string plural)
        {
            if (actions.TryGetValue(tag, out MenuItem? item))
            {
                // A count of 0 or 1 gets the singular header. For example, 3 selected albums gives
                // "▶ Play 3 Albums Now".
                item.Header = count > 1 ? plural : single;
            }
        }

        SetHeaders("PlayNow", "▶ Play Now", $"▶ Play {count} Albums Now");
        SetHeaders("PlayNext", "⏭ Play Next", $"⏭ Play {count} Albums Next");
        SetHeaders("Queue", "+ Add to Queue", $"+ Queue {count} Albums");
        SetHeaders("Enrich", "🔄 Enrich All Tracks…", $"🔄 Enrich {count} Albums…");
        SetHeaders("Remove", "🗑 Remove Album from Library…", $"🗑 Remove {count} Albums from Library…");
        if (actions.TryGetValue("AlbumDetails", out MenuItem? details))
        {
            // Details applies to a single album, so it is disabled when none or several are
            // selected.
            details.IsEnabled = count == 1;
        }
    }

    /// <summary>
    /// Empty the album context-album list so the next menu doesn't get items from this one.
    /// </summary>
    /// <param name="sender">The object that raised the event (the context menu).</param>
    /// <param name="e">Event data for the event.</param>
    private void AlbumContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        var snapshot = vm.Library.ContextAlbums;
        // Clearing is deferred at Background priority so that menu commands raised as the menu
        // closes still see the context albums before they are cleared.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Don't clear if the menu has already reopened and rebuilt its selection in the meantime
            if (vm.Library.ContextAlbums == snapshot)
            {
                vm.Library.ContextAlbums = null;
            }
        });
    }

    /// <summary>
    /// Runs the album command the clicked item's Tag names on the menu's context albums (the
    /// commands take the whole selection from them; the first stands for a single album).
    /// </summary>
    private async void AlbumMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not MenuItem { Tag: string tag }
            || DataContext is not MainWindowViewModel vm
            || vm.Library.ContextAlbums?.FirstOrDefault() is not { } album)
        {
            return;
        }

        var library = vm.Library;
        switch (tag)
        {
            case "PlayNow": await library.PlayNowAlbumCommand.ExecuteAsync(album); break;
            case "PlayNext": await library.PlayNextAlbumCommand.ExecuteAsync(album); break;
            case "Queue": await library.QueueAlbumCommand.ExecuteAsync(album); break;
            case "Enrich": await library.EnrichAlbumCommand.ExecuteAsync(album); break;
            case "AlbumDetails": library.ViewAlbumDetailsCommand.Execute(album); break;
            case "Remove": await library.RemoveAlbumCommand.ExecuteAsync(album); break;
        }
    }

    /// <summary>
    /// Opens the double-clicked album: its tracks show beside the album list.
    /// </summary>
    private void AlbumItem_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem { DataContext: AlbumCardViewModel album } && DataContext is MainWindowViewModel vm)
        {
            vm.Library.AlbumGrid.SelectAlbumCommand.Execute(album);
        }
    }

    /// <summary>
    /// Plays the double-clicked album track
    /// </summary>
    /// <param name="sender">The list item that was double-clicked</param>
    /// <param name="e">Event data for the event</param>
    private async void AlbumTrackItem_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem item
            && item.DataContext is TrackViewModel track
            && DataContext is MainWindowViewModel vm)
        {
            await vm.Library.PlayTrackAsync(track);
        }
    }

    /// <summary>
    /// Right-click on the album's tracks list (see <see cref="TrackMenuController"/>): a click on a
    /// column header clears the menu; otherwise selects the row first if it isn't already, like
    /// <see cref="AlbumListBox_PreviewMouseRightButtonDown"/>, and rebuilds the menu
    /// </summary>
    /// <param name="sender">The object that raised the event (the album's track ListView).</param>
    /// <param name="e">Event data for the event.</param>
    private void AlbumTrackList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? d = e.OriginalSource as DependencyObject;
        // Stops at whichever comes first, a column header or a row, so a header click is never
        // treated as a row click.
        while (d != null && d is not GridViewColumnHeader && d is not ListViewItem)
        {
            d = VisualTreeHelper.GetParent(d);
        }

        if (d is GridViewColumnHeader)
        {
            // A header click clears the menu so no track actions are offered there.
            _trackMenu.Clear();
            return;
        }

        if (d is ListViewItem { IsSelected: false } item)
        {
            AlbumTrackListView.SelectedItem = item.DataContext;
        }

        RebuildMenu();
    }

    private void RebuildMenu()
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Rows are taken in display order so that multi-track actions follow the list order rather
        // than the order of clicks.
        var rows = TrackMenuController.SelectedInDisplayOrder<TrackViewModel>(AlbumTrackListView, AlbumTrackListView.SelectedItems)
            .Select(TrackMenuActions.ToRow)
            .ToList();
        _trackMenu.Rebuild(
            TrackMenuActions.ToSelection(rows),
            TrackMenuSurface.AlbumDrilldown,
            TrackMenuActions.ToContext(vm),
            (action, rating) => TrackMenuActions.TryExecuteCommonAsync(vm, action, rating, rows));
    }

    private void AlbumTrackList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Copies the ListView selection onto each TrackViewModel.IsSelected. Removals run before
        // additions, so an item in both lists ends up selected.
        foreach (TrackViewModel removed in e.RemovedItems.OfType<TrackViewModel>())
        {
            removed.IsSelected = false;
        }
        foreach (TrackViewModel added in e.AddedItems.OfType<TrackViewModel>())
        {
            added.IsSelected = true;
        }

        if (DataContext is MainWindowViewModel vm)
        {
            // Only the primary selected item is exposed. This is null when nothing is selected.
            vm.Library.SelectedTrack = AlbumTrackListView.SelectedItem as TrackViewModel;
        }
    }
}
