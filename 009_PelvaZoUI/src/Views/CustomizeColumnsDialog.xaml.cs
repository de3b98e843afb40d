/*
 * Lets the user choose which track columns show and in what order, working on two in-memory lists
 * filled from the column service. Add and Remove move the selected items between the lists, and
 * Move Up and Move Down reorder the active list. The move buttons are recomputed after each
 * change. Nothing reaches the service until OK sends the active ids in order, except Reset, which
 * calls the service's reset at once and refills both lists.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvaZo.Presentation.Columns;
using PelvaZo.UI.Services;

namespace PelvaZo.UI.Views;

public partial class CustomizeColumnsDialog : Window
{
    private readonly ITrackColumnService _columnService;
    /// <summary>
    /// The same ColumnItem instances move between the two lists, so Remove finds them by reference.
    /// </summary>
    private readonly ObservableCollection<ColumnItem> _available = new();
    private readonly ObservableCollection<ColumnItem> _active = new();

    public CustomizeColumnsDialog(ITrackColumnService columnService)
    {
        _columnService = columnService;
        InitializeComponent();
        PopulateLists();

        AvailableList.ItemsSource = _available;
        ActiveList.ItemsSource = _active;
        UpdateMoveButtons();
    }

    private void PopulateLists()
    {
        // Ids are collected first so that the available list leaves out every column already
        // active at load, and no column starts in both lists.
        var activeIds = _columnService.ActiveColumns.Select(c => c.Id).ToHashSet();

        _active.Clear();
        foreach (var def in _columnService.ActiveColumns)
            _active.Add(new ColumnItem(def));

        _available.Clear();
        foreach (var def in _columnService.AllColumns.Where(c => !activeIds.Contains(c.Id)))
            _available.Add(new ColumnItem(def));
    }

    private void Add_Click(object sender, RoutedEventArgs e) => AddSelected();

    private void AvailableList_DoubleClick(object sender, MouseButtonEventArgs e) => AddSelected();

    private void AddSelected()
    {
        // The selection is copied first because removing items from _available changes
        // SelectedItems during the loop.
        var items = AvailableList.SelectedItems.OfType<ColumnItem>().ToList();
        foreach (var item in items)
        {
            _available.Remove(item);
            _active.Add(item);
        }
        if (items.Count > 0)
            ActiveList.SelectedItem = items[^1];
        UpdateMoveButtons();
    }

    private void Remove_Click(object sender, RoutedEventArgs e) => RemoveSelected();

    private void ActiveList_DoubleClick(object sender, MouseButtonEventArgs e) => RemoveSelected();

    private void RemoveSelected()
    {
        var items = ActiveList.SelectedItems.OfType<ColumnItem>().ToList();
        foreach (var item in items)
        {
            _active.Remove(item);
            // Removed columns go to the end of the available list, not back to their earlier
            // place.
            _available.Add(item);
        }
        UpdateMoveButtons();
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveList.SelectedItem is not ColumnItem item) return;
        var index = _active.IndexOf(item);
        if (index <= 0) return;
        _active.Move(index, index - 1);
        ActiveList.SelectedItem = item;
        UpdateMoveButtons();
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveList.SelectedItem is not ColumnItem item) return;
        var index = _active.IndexOf(item);
        if (index < 0 || index >= _active.Count - 1) return;
        _active.Move(index, index + 1);
        ActiveList.SelectedItem = item;
        UpdateMoveButtons();
    }

    private void ActiveList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateMoveButtons();
    }

    private void UpdateMoveButtons()
    {
        var selected = ActiveList.SelectedItem as ColumnItem;
        var index = selected is not null ? _active.IndexOf(selected) : -1;
        MoveUpButton.IsEnabled = index > 0;
        // With three active columns, index 0 enables only Down, index 2 only Up, and no selection
        // (-1) disables both.
        MoveDownButton.IsEnabled = index >= 0 && index < _active.Count - 1;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Reset takes effect in the service immediately, even if the dialog is cancelled
        // afterwards.
        _columnService.ResetToDefaults();
        PopulateLists();
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        _columnService.SetActiveColumns(_active.Select(i => i.Definition.Id));
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private sealed class ColumnItem
    {
        public ColumnItem(TrackColumnDefinition def)
        {
            Definition = def;
            Header = def.Header;
            CategoryLabel = def.Category.ToString();
        }

        public TrackColumnDefinition Definition { get; }
        public string Header { get; }
        public string CategoryLabel { get; }
    }
}
