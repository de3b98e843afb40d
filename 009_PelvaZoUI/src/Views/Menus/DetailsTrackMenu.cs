using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ContextMenus;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views.Menus;

/// <summary>
/// The track menu of the album / artist / track details panels. The details dialogs are not the
/// main window, so the menu acts through the main window's view model.
/// </summary>
public sealed class DetailsTrackMenu
{
    private readonly TrackMenuController _controller;

    public DetailsTrackMenu(ContextMenu menu)
    {
        _controller = new TrackMenuController(menu, GetMainViewModel);
    }

    public static MainWindowViewModel? GetMainViewModel() =>
        Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault()?.DataContext as MainWindowViewModel;

    /// <summary>
    /// The list's selected rows, taken now (in display order), before a click can change the
    /// selection. Rows are domain tracks or track view models.
    /// </summary>
    public static Func<IReadOnlyList<TrackMenuRow>> SelectedTracks(ListView list)
    {
        var rows = TrackMenuController.SelectedInDisplayOrder<object>(list, list.SelectedItems)
            .Select(ToRow)
            .OfType<TrackMenuRow>()
            .ToList();
        return () => rows;
    }

    private static TrackMenuRow? ToRow(object item) => item switch
    {
        TrackViewModel vm => TrackMenuActions.ToRow(vm),
        Track t => new TrackMenuRow(t.Id, t.IsFavorite, t.UserRating, t.FilePath),
        _ => null,
    };

    /// <summary>
    /// Right-click on a row that is not selected selects it alone; on a selected row the event is
    /// marked handled so the list keeps the multi-selection. The menu is then rebuilt for the rows.
    /// </summary>
    public void HandleRightClick(ListView list, MouseButtonEventArgs e, Func<IReadOnlyList<TrackMenuRow>> rows)
    {
        var source = e.OriginalSource as DependencyObject;
        while (source is not null and not ListViewItem and not GridViewColumnHeader)
            source = VisualTreeHelper.GetParent(source);

        if (source is not ListViewItem item)
        {
            _controller.Clear();
            return;
        }

        IReadOnlyList<TrackMenuRow> selected;
        if (item.IsSelected)
        {
            selected = rows();
            e.Handled = true;
        }
        else
        {
            list.SelectedItem = item.DataContext;
            selected = ToRow(item.DataContext) is { } row ? [row] : rows();
        }

        if (GetMainViewModel() is not { } vm || selected.Count == 0)
        {
            _controller.Clear();
            return;
        }

        _controller.Rebuild(
            TrackMenuActions.ToSelection(selected),
            TrackMenuSurface.Details,
            TrackMenuActions.ToContext(vm),
            (action, rating) => TrackMenuActions.TryExecuteCommonAsync(vm, action, rating, selected));
    }
}
