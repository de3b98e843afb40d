using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// Flat-list genre sidebar with expand/collapse navigation. Genres are loaded from
/// facet counts; selecting a genre raises <see cref="GenreSelected"/> with its name.
/// </summary>
public partial class GenreTreeViewModel : ObservableObject
{
    /// <summary>
    /// Gets the flat list of top-level genre category items for the tree view.
    /// </summary>
    public ObservableCollection<GenreTreeItem> Genres { get; } = new();

    /// <summary>
    /// Set by SelectGenre; the generated setter raises change notification only, not GenreSelected.
    /// </summary>
    [ObservableProperty]
    private GenreTreeItem? _selectedItem;

    /// <summary>Raised when the user selects a genre. Carries the genre name.</summary>
    public event EventHandler<string>? GenreSelected;

    /// <summary>Populates the tree from a sequence of facet results.</summary>
    public void Load(IReadOnlyList<FacetBrowseResult> facets)
    {
        // Rebuilding replaces every item, so the expansion state and the SelectedItem instance no
        // longer belong to the list.
        Genres.Clear();

        foreach (var facet in facets)
        {
            Genres.Add(new GenreTreeItem
            {
                Name = facet.Value,
                TrackCount = facet.Count,
                IsSemanticMatch = facet.IsSemanticMatch,
                SemanticMatchLabel = facet.SemanticMatchLabel ?? "Semantic match",
                SemanticMatchReason = facet.SemanticMatchReason
            });
        }
    }

    /// <summary>Selects a genre and emits the <see cref="GenreSelected"/> event.</summary>
    public void SelectGenre(GenreTreeItem item)
    {
        // GenreSelected is raised even when the same item is selected again, since only the
        // property setter compares values.
        SelectedItem = item;
        GenreSelected?.Invoke(this, item.Name);
    }
}

/// <summary>
/// A single genre entry in the genre tree, with optional expand/collapse for sub-level items.
/// </summary>
public class GenreTreeItem : ObservableObject
{
    private bool _isExpanded;

    /// <summary>Gets or sets the display name of the genre.</summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// DisplayName is computed only from init values, so it never changes and needs no change
    /// notification.
    /// </summary>
    public string DisplayName => IsSemanticMatch
        ? $"{Name} [{SemanticMatchLabel}]"
        : Name;

    /// <summary>Gets or sets the number of tracks in this genre.</summary>
    public int TrackCount { get; init; }
    public bool IsSemanticMatch { get; init; }
    public string SemanticMatchLabel { get; init; } = "Semantic match";
    public string? SemanticMatchReason { get; init; }

    /// <summary>Gets or sets whether this node is expanded to show children.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    /// <summary>Gets the child items.</summary>
    public ObservableCollection<GenreTreeItem> Children { get; } = new();
}

public record TrackDisplayLimitOption(int Value, string Label);
