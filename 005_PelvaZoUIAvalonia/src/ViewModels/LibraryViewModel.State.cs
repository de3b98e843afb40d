/*
 * Declares the observable state of the library view and how it reacts to changes. The toolkit
 * source generator turns each marked field into a property and a partial On...Changed hook.
 * Changes to search text, sort option or sort direction, and hiding the facet sidebar, all rerun
 * the search through TriggerSearchDebounce. A change of display limit saves the value and reloads.
 * The OnPropertyChanged override sends notifications for the view flags that derive from the mode
 * and drill values.
 */
using System.ComponentModel;
using Avalonia.Collections;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Services;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class LibraryViewModel
{
    /// <summary>
    /// Setting this saves the value and reloads through OnTrackDisplayLimitChanged.
    /// </summary>
    [ObservableProperty] private int _trackDisplayLimit;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundEnrichToggleText))]
    [NotifyPropertyChangedFor(nameof(BackgroundEnrichToggleToolTip))]
    private bool _isBackgroundEnrichmentPaused;

    /// <summary>
    /// The count drives both HasPendingEnrichments and the text of the review button.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingEnrichments))]
    [NotifyPropertyChangedFor(nameof(ReviewPendingButtonText))]
    private int _pendingEnrichmentCount;

    /// <summary>
    /// While this is true, CanReviewPendingEnrichments returns false, so both review commands are
    /// disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReviewPendingButtonText))]
    private bool _isReviewPendingLaunchInProgress;

    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// By default the newest additions are listed first.
    /// </summary>
    [ObservableProperty] private SortOption _sortOption = SortOption.DateAdded;
    [ObservableProperty] private bool _sortDescending = true;
    [ObservableProperty] private bool _isFacetSidebarVisible = true;

    /// <summary>
    /// Every Is...View property derives from the mode, and the album detail view from the drill
    /// values too (the mode and the drill values live in the base class), so each one is notified
    /// when they change.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The base call runs first, so subscribers see the mode change before they see the derived
        // flags.
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(ActiveViewMode))
        {
            OnPropertyChanged(nameof(IsTracksView));
            OnPropertyChanged(nameof(IsArtistsView));
            OnPropertyChanged(nameof(IsAlbumsView));
            OnPropertyChanged(nameof(IsGenresView));
            OnPropertyChanged(nameof(IsMoodsView));
            OnPropertyChanged(nameof(IsLocationView));
            OnPropertyChanged(nameof(IsPlaylistsView));
            OnPropertyChanged(nameof(IsPlaylistEditorView));
            OnPropertyChanged(nameof(IsAlbumDetailView));
            OnPropertyChanged(nameof(IsNetworkView));
        }
        else if (e.PropertyName is nameof(DrillArtist) or nameof(DrillAlbum))
            OnPropertyChanged(nameof(IsAlbumDetailView));
    }

    partial void OnTrackDisplayLimitChanged(int value)
    {
        OnPropertyChanged(nameof(SelectedTrackDisplayLimitItem));
        // The task is not awaited, so the setter returns before the save and reload finish.
        SaveDisplayLimitAndReloadAsync(value);
    }

    partial void OnIsReviewPendingLaunchInProgressChanged(bool value)
    {
        // Both review commands ask CanReviewPendingEnrichments again each time the flag flips.
        ReviewPendingEnrichmentsCommand.NotifyCanExecuteChanged();
        ReviewPendingQueueCommand.NotifyCanExecuteChanged();
    }

    partial void OnSearchTextChanged(string value) => TriggerSearchDebounce();
    partial void OnSortOptionChanged(SortOption value)
    {
        // The selected item is re-notified, so a bound picker follows changes made in code as
        // well.
        OnPropertyChanged(nameof(SelectedSortOptionItem));
        TriggerSearchDebounce();
    }
    partial void OnSortDescendingChanged(bool value) => TriggerSearchDebounce();

    partial void OnIsFacetSidebarVisibleChanged(bool value)
    {
        // Hiding the sidebar drops the facet filter and reruns the search, so results are no
        // longer limited by facets. Showing it again changes nothing by itself.
        if (!value)
        {
            _facetFilter = null;
            TriggerSearchDebounce();
        }
    }

    // ── Navigation Commands ─────────────────────────────────────────

    [RelayCommand]
    private Task NavigateToView(LibraryViewMode mode) => NavigateToViewAsync(mode);
}
