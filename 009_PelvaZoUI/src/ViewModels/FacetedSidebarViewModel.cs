using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation;
using FacetGroupVm = PelvaZo.UI.ViewModels.FacetGroupViewModel;
using FacetValueVm = PelvaZo.UI.ViewModels.FacetValueViewModel;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// Dedicated sidebar view model for track-facing library facets. Loads facet
/// dimensions from <see cref="ILibraryBrowseService.GetTrackFacetsAsync"/> and publishes
/// the resulting <see cref="LibraryFilter"/> whenever the user toggles a facet checkbox.
/// </summary>
public partial class FacetedSidebarViewModel : ObservableObject
{
    private readonly ILibraryBrowseService _browseService;

    /// <summary>
    /// The facet dimension groups.
    /// </summary>
    public ObservableCollection<FacetGroupVm> FacetGroups { get; } = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="FacetedSidebarViewModel"/> class.
    /// </summary>
    /// <param name="browseService">The library browsing service for fetching facets.</param>
    public FacetedSidebarViewModel(ILibraryBrowseService browseService)
    {
        _browseService = browseService;
    }

    /// <summary>
    /// Fired whenever the user toggles a facet checkbox and the resulting
    /// <see cref="LibraryFilter"/> is ready for consumption.
    /// </summary>
    public event EventHandler<LibraryFilter>? FacetSelectionChanged;

    /// <summary>
    /// Loads facet groups from the browsing service using the given seed filter and
    /// search text, replacing the current group list. Selections that remain valid
    /// across the reload are preserved.
    /// </summary>
    /// <param name="currentFilter">The active structured filter.</param>
    /// <param name="query">Optional search text used when computing contextual facet counts.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task LoadAsync(LibraryFilter currentFilter, string? query = null, CancellationToken cancellationToken = default)
    {
        // A cancelled fetch leaves the existing groups and selections untouched, since nothing is
        // cleared until the await returns.
        try
        {
            var groups = await _browseService.GetTrackFacetsAsync(currentFilter, query, cancellationToken);

            // Captured before Clear, because the old value objects are discarded; selections
            // survive only where the same dimension and label pair comes back.
            var previouslySelected = FacetGroups
                .SelectMany(g => g.Values.Where(v => v.IsSelected).Select(v => (g.Dimension, v.Label)))
                .ToHashSet();

            // Old value objects keep their handler subscriptions, so toggling a stale one would
            // still publish a filter.
            FacetGroups.Clear();
            foreach (var group in groups)
            {
                var groupVm = new FacetGroupVm(group.Dimension);
                foreach (var value in group.Values)
                {
                    var valueVm = new FacetValueVm(group.Dimension, value);
                    if (previouslySelected.Contains((group.Dimension, value.Label)))
                    {
                        // Restored before the handler is attached, so a reload republishes
                        // nothing; callers must not expect FacetSelectionChanged after loading.
                        valueVm.IsSelected = true;
                    }

                    valueVm.SelectionChanged += OnFacetValueSelectionChanged;
                    groupVm.Values.Add(valueVm);
                }

                FacetGroups.Add(groupVm);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Loads facets from a pre-fetched set of <see cref="FacetGroup"/> instances.
    /// Selection state is preserved where labels match.
    /// </summary>
    /// <param name="groups">Pre-fetched facet groups.</param>
    public void LoadFromPrefetched(IReadOnlyList<FacetGroup> groups)
    {
        // Same preservation rule as LoadAsync: a selection is kept only when its dimension and
        // label match exactly, case included.
        var previouslySelected = FacetGroups
            .SelectMany(g => g.Values.Where(v => v.IsSelected).Select(v => (g.Dimension, v.Label)))
            .ToHashSet();

        FacetGroups.Clear();
        foreach (var group in groups)
        {
            var groupVm = new FacetGroupVm(group.Dimension);
            foreach (var value in group.Values)
            {
                var valueVm = new FacetValueVm(group.Dimension, value);
                if (previouslySelected.Contains((group.Dimension, value.Label)))
                {
                    valueVm.IsSelected = true;
                }

                valueVm.SelectionChanged += OnFacetValueSelectionChanged;
                groupVm.Values.Add(valueVm);
            }

            FacetGroups.Add(groupVm);
        }
    }

    /// <summary>
    /// Rebuilds the whole filter from current state instead of applying the single change, so every
    /// event carries the full selection.
    /// </summary>
    private void OnFacetValueSelectionChanged(object? sender, EventArgs e)
    {
        var filter = BuildFacetFilter();
        FacetSelectionChanged?.Invoke(this, filter);
    }

    /// <summary>
    /// Builds a <see cref="LibraryFilter"/> containing only the selected Genre and Mood
    /// facet values.
    /// </summary>
    /// <returns>A filter with <see cref="LibraryFilter.RequiredGenres"/> and <see cref="LibraryFilter.RequiredMoods"/> populated; all other fields default.</returns>
    public LibraryFilter BuildFacetFilter()
    {
        // Only these two dimensions feed the filter; selections in any other group are kept but
        // ignored.
        var genres = GetSelected("Genre");
        var moods = GetSelected("Mood");

        return new LibraryFilter
        {
            RequiredGenres = genres,
            RequiredMoods = moods,
        };
    }

    private IReadOnlyList<string> GetSelected(string dimension)
    {
        // Takes the first group with this name; if a dimension appears twice, later groups do not
        // count.
        var group = FacetGroups.FirstOrDefault(g => g.Dimension == dimension);
        // An absent group yields an empty list, never null, so the filter always has both lists
        // set.
        return group?.Values.Where(v => v.IsSelected).Select(v => v.Label).ToList()
               ?? new List<string>();
    }

    [RelayCommand]
    private void ClearAll()
    {
        // Each cleared value raises its own event, so clearing n checked values publishes n
        // filters, one per step; values already unchecked raise none.
        foreach (var group in FacetGroups)
        {
            foreach (var value in group.Values)
            {
                value.IsSelected = false;
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether any facet value is currently checked.
    /// </summary>
    public bool HasActiveSelections =>
        FacetGroups.Any(g => g.Values.Any(v => v.IsSelected));
}
