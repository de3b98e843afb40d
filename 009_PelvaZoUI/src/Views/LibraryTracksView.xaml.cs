using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PelvaZo.Presentation.Columns;
using PelvaZo.Presentation.ContextMenus;
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Views.Menus;

namespace PelvaZo.UI.Views;

/// <summary>
/// The library's track list: what the search box, the filters, the facets and a genre or mood
/// pick show. A double-click plays the track; the context menu is the library's track menu.
/// </summary>
public partial class LibraryTracksView : UserControl
{
    private readonly TrackMenuController _trackMenu;
    private readonly Dictionary<GridViewColumn, TrackColumnDefinition> _columnDefinitions = new();

    public LibraryTracksView()
    {
        InitializeComponent();
        _trackMenu = new TrackMenuController(TrackContextMenu, () => DataContext as MainWindowViewModel);
        _trackMenu.AttachKeyboardFallback(TrackListView, RebuildMenu);
    }

    /// <summary>Shows the active columns of the column choice, and follows its changes.</summary>
    public void ShowColumns(ITrackColumnService columns)
    {
        void Build()
        {
            TrackGridView.Columns.Clear();
            _columnDefinitions.Clear();
            foreach (var column in columns.ActiveColumns)
            {
                var gridColumn = new GridViewColumn
                {
                    Header = column.Header,
                    DisplayMemberBinding = new Binding(column.BindingPath),
                    Width = column.DefaultWidth,
                };
                _columnDefinitions[gridColumn] = column;
                TrackGridView.Columns.Add(gridColumn);
            }
        }

        columns.ColumnsChanged += (_, _) => Build();
        Build();
    }

    /// <summary>Scrolls the list so the track with the given Id is in view.</summary>
    public void ScrollPlayingTrackIntoView(int trackId)
    {
        var track = TrackListView.Items.OfType<TrackViewModel>().FirstOrDefault(t => t.Id == trackId);
        if (track != null)
        {
            TrackListView.ScrollIntoView(track);
        }
    }

    private async void TrackItem_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem { DataContext: TrackViewModel track } && DataContext is MainWindowViewModel vm)
        {
            await vm.Library.PlayTrackAsync(track);
        }
    }

    /// <summary>
    /// A header click sorts the library by that column's sort key in its natural direction (the
    /// arrow of its sort label), a second click the other way; the list reloads in that order.
    /// </summary>
    private void TrackList_HeaderClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader { Column: { } gridColumn } || DataContext is not MainWindowViewModel vm
            || !_columnDefinitions.TryGetValue(gridColumn, out var column) || column.SortBy is not { } sortBy)
        {
            return;
        }

        if (vm.Library.SortOption == sortBy)
        {
            vm.Library.SortDescending = !vm.Library.SortDescending;
            return;
        }
        vm.Library.SortOption = sortBy;
        vm.Library.SortDescending = column.SortNaturallyDescending;
    }

    /// <summary>As the album's track list: a header click clears the menu, a row click selects it first.</summary>
    private void TrackList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? d = e.OriginalSource as DependencyObject;
        while (d != null && d is not GridViewColumnHeader && d is not ListViewItem)
        {
            d = VisualTreeHelper.GetParent(d);
        }

        if (d is GridViewColumnHeader)
        {
            _trackMenu.Clear();
            return;
        }

        if (d is ListViewItem { IsSelected: false } item)
        {
            TrackListView.SelectedItem = item.DataContext;
        }

        RebuildMenu();
    }

    private void RebuildMenu()
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        var rows = TrackMenuController.SelectedInDisplayOrder<TrackViewModel>(TrackListView, TrackListView.SelectedItems)
            .Select(TrackMenuActions.ToRow)
            .ToList();
        _trackMenu.Rebuild(
            TrackMenuActions.ToSelection(rows),
            TrackMenuSurface.Library,
            TrackMenuActions.ToContext(vm),
            (action, rating) => TrackMenuActions.TryExecuteCommonAsync(vm, action, rating, rows));
    }

    /// <summary>Copies the list's selection onto the rows and the library's selected track.</summary>
    private void TrackList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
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
            vm.Library.SelectedTrack = TrackListView.SelectedItem as TrackViewModel;
        }
    }
}
