using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class FacetedSidebarViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isVisible;

    public ObservableCollection<FacetGroup> FacetGroups { get; } = new();

    public event EventHandler? FacetSelectionChanged;

    /// <summary>
    /// Raises FacetSelectionChanged once, after every item is cleared, even when nothing was
    /// selected.
    /// </summary>
    [RelayCommand]
    private void ClearAll()
    {
        foreach (var group in FacetGroups)
        {
            foreach (var item in group.Items)
            {
                item.IsSelected = false;
            }
        }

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
