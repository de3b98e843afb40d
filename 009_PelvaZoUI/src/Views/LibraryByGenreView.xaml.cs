/*
 * Code-behind for a genre tree: selecting a node forwards it to the library view model's genre
 * tree, and a context menu plays or queues the right-clicked genre by name. A right-button preview
 * stores that genre in _contextGenre; the opening handler requires it, the click handlers read it,
 * and closing the menu clears it later.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

public partial class LibraryByGenreView : UserControl
{
    /// <summary>
    /// Genre under the last right-click; null when the click hit no tree item.
    /// </summary>
    private GenreTreeItem? _contextGenre;

    public LibraryByGenreView()
    {
        InitializeComponent();
    }

    private void GenreTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is GenreTreeItem node && DataContext is MainWindowViewModel vm)
        {
            vm.Library.GenreTree.SelectGenre(node);
        }
    }

    private void GenreTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = e.OriginalSource as DependencyObject;
        // Walks up the visual tree from the clicked element to its TreeViewItem, ending at null if
        // there is none.
        while (item is not null and not TreeViewItem)
        {
            item = VisualTreeHelper.GetParent(item);
        }

        _contextGenre = (item as TreeViewItem)?.DataContext as GenreTreeItem;
    }

    private void GenreMenu_Opening(object sender, ContextMenuEventArgs e)
    {
        if (_contextGenre is not GenreTreeItem || DataContext is not MainWindowViewModel vm)
        {
            // Handling the event keeps the menu closed when no genre was clicked or no view model
            // is bound.
            e.Handled = true;
            return;
        }

        foreach (var menuItem in ((TreeView)sender).ContextMenu.Items.OfType<MenuItem>())
        {
            menuItem.IsEnabled = vm.WritesEnabled;
        }
    }

    private void GenreMenu_Closed(object sender, RoutedEventArgs e)
    {
        // Cleared at Background priority, so the reset runs after pending higher-priority
        // dispatcher work.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => _contextGenre = null);
    }

    private void GenrePlayNow_Click(object sender, RoutedEventArgs e)
    {
        if (_contextGenre is not null && DataContext is MainWindowViewModel vm)
        {
            vm.Library.PlayNowGenreCommand.Execute(_contextGenre.Name);
        }
    }

    private void GenrePlayNext_Click(object sender, RoutedEventArgs e)
    {
        if (_contextGenre is not null && DataContext is MainWindowViewModel vm)
        {
            vm.Library.PlayNextGenreCommand.Execute(_contextGenre.Name);
        }
    }

    private void GenreQueue_Click(object sender, RoutedEventArgs e)
    {
        if (_contextGenre is not null && DataContext is MainWindowViewModel vm)
        {
            vm.Library.QueueGenreCommand.Execute(_contextGenre.Name);
        }
    }
}
