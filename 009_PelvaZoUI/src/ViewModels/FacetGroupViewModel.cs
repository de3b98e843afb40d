using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// A facet dimension (for example Genre or Mood) and its selectable values.
/// </summary>
public partial class FacetGroupViewModel : ObservableObject
{
    /// <summary>Gets the facet dimension name.</summary>
    public string Dimension { get; }

    /// <summary>Gets the values of this dimension.</summary>
    public ObservableCollection<FacetValueViewModel> Values { get; } = new();

    /// <summary>
    /// Groups start expanded, and a reload creates new groups, so a collapsed group opens again
    /// after every load.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="FacetGroupViewModel"/> class.
    /// </summary>
    /// <param name="dimension">The facet dimension name.</param>
    public FacetGroupViewModel(string dimension)
    {
        // The sidebar matches this name exactly against "Genre" and "Mood" when building the
        // filter, so other names never reach it.
        Dimension = dimension;
    }
}
