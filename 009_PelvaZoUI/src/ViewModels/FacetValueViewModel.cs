using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Models;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// A single selectable facet value (for example one genre or mood) with its track count.
/// </summary>
public partial class FacetValueViewModel : ObservableObject
{
    /// <summary>
    /// Setting this raises SelectionChanged through the generated hook, so the sidebar rebuilds its
    /// filter on every toggle, including programmatic ones.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Gets the facet value label.</summary>
    public string Label { get; }

    /// <summary>Gets the label shown in the UI, including the semantic match marker when applicable.</summary>
    public string DisplayLabel => IsSemanticMatch
        ? $"{Label} [{SemanticMatchLabel}]"
        : Label;

    /// <summary>Gets the number of tracks carrying this value.</summary>
    public int Count { get; }

    /// <summary>Gets the facet dimension this value belongs to.</summary>
    public string Dimension { get; }

    /// <summary>Gets a value indicating whether this value was matched semantically.</summary>
    public bool IsSemanticMatch { get; }

    /// <summary>Gets the label describing the semantic match.</summary>
    public string SemanticMatchLabel { get; }

    /// <summary>Gets the reason for the semantic match, if any.</summary>
    public string? SemanticMatchReason { get; }

    /// <summary>Gets the semantic match score, if any.</summary>
    public double? SemanticScore { get; }

    /// <summary>Raised whenever <see cref="IsSelected"/> changes.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="FacetValueViewModel"/> class.
    /// </summary>
    /// <param name="dimension">The facet dimension.</param>
    /// <param name="value">The facet value.</param>
    public FacetValueViewModel(string dimension, FacetValue value)
    {
        Dimension = dimension;
        Label = value.Label;
        Count = value.Count;
        IsSemanticMatch = value.IsSemanticMatch;
        // Falls back to a fixed marker text so DisplayLabel never shows empty brackets when the
        // source gives no label.
        SemanticMatchLabel = value.SemanticMatchLabel ?? "Semantic match";
        SemanticMatchReason = value.SemanticMatchReason;
        SemanticScore = value.SemanticScore;
    }

    /// <summary>
    /// Fires only when the value actually changes; assigning the same value again raises no event.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        // Subscribers are attached after construction, so selections restored during a reload
        // raise nothing here.
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
