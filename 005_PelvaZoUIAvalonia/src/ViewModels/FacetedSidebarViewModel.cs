using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class FacetedSidebarViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isVisible;

    public ObservableCollection<FacetGroup> FacetGroups { get; } = new();

    public event EventHandler? FacetSelectionChanged;

    /// <summary>Set while ClearAll unticks the items, so their changes raise no event of their own.</summary>
    private bool _clearing;

    /// <summary>Whether any value is ticked; the panel shows its Clear button then.</summary>
    public bool HasActiveSelections => FacetGroups.Any(g => g.Items.Any(i => i.IsSelected));

    /// <summary>
    /// Raises FacetSelectionChanged once, after every item is cleared, even when nothing was
    /// selected.
    /// </summary>
    [RelayCommand]
    private void ClearAll()
    {
        _clearing = true;
        try
        {
            foreach (var group in FacetGroups)
            {
                foreach (var item in group.Items)
                {
                    item.IsSelected = false;
                }
            }
        }
        finally
        {
            _clearing = false;
        }

        OnPropertyChanged(nameof(HasActiveSelections));
        FacetSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces the groups with freshly counted ones; a value ticked before stays ticked when its
    /// group and value come back. Ticking or unticking a value raises FacetSelectionChanged.
    /// </summary>
    public void Load(IEnumerable<FacetGroup> groups)
    {
        var ticked = FacetGroups
            .SelectMany(g => g.Items.Where(i => i.IsSelected).Select(i => (g.Name, i.Value)))
            .ToHashSet();
        FacetGroups.Clear();
        foreach (var group in groups)
        {
            foreach (var item in group.Items)
            {
                item.IsSelected = ticked.Contains((group.Name, item.Value));
                item.PropertyChanged += OnItemChanged;
            }
            FacetGroups.Add(group);
        }
        OnPropertyChanged(nameof(HasActiveSelections));
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(FacetItem.IsSelected) || _clearing)
            return;
        OnPropertyChanged(nameof(HasActiveSelections));
        FacetSelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}

public class FacetGroup
{
    public string Name { get; set; } = string.Empty;
    public ObservableCollection<FacetItem> Items { get; } = new();
}

public partial class FacetItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public string Value { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>
    /// Value and Count raise no change notification, so bound Display text won't refresh when they
    /// change.
    /// </summary>
    public string Display => $"{Value} ({Count})";
}
