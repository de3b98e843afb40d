using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelvaZo.Domain.Models;
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Views.Menus;

namespace PelvaZo.UI.Views;

public partial class LibraryByLocationView : UserControl
{
    private readonly TrackMenuController _trackMenu;

    public LibraryByLocationView()
    {
        InitializeComponent();
        // The controller reads DataContext on each use, so a later DataContext change is picked
        // up.
        _trackMenu = new TrackMenuController(LocationTrackContextMenu, () => DataContext as MainWindowViewModel);
        // Keyboard-opened menus get no right-click, so the controller rebuilds through the same
        // method.
        _trackMenu.AttachKeyboardFallback(LocationTrackListView, RebuildMenu);
    }

    private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is FolderNode folder && DataContext is MainWindowViewModel vm)
        {
            vm.Library.LocationTree.SelectFolder(folder);
        }
    }

    // Select the row under the cursor on right-click before the menu opens, then
    // rebuild the contents to match. The header row belongs to the column-picker
    // menu, so on the header we clear content instead.
    private void LocationTrackList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = e.OriginalSource as DependencyObject;
        while (item is not null and not (GridViewColumnHeader or ListViewItem))
        {
            item = VisualTreeHelper.GetParent(item);
        }

        if (item is GridViewColumnHeader)
        {
            _trackMenu.Clear();
            return;
        }

        // Clicking a row already in a multi-selection keeps the whole selection.
        if (item is ListViewItem row && !row.IsSelected)
        {
            LocationTrackListView.SelectedItem = row.DataContext;
        }

        RebuildMenu();
    }

    private void RebuildMenu()
    {
        // Without a view model the menu keeps its previous contents.
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Rows are taken in display order rather than click order, so actions run in list order.
        var rows = TrackMenuController.SelectedInDisplayOrder<TrackViewModel>(LocationTrackListView, LocationTrackListView.SelectedItems)
            .Select(TrackMenuActions.ToRow).ToList();

        // Only the shared actions run on library rows here.
        _trackMenu.Rebuild(TrackMenuActions.ToSelection(rows), Presentation.ContextMenus.TrackMenuSurface.Library, TrackMenuActions.ToContext(vm), (action, rating) => TrackMenuActions.TryExecuteCommonAsync(vm, action, rating, rows));
    }
}
