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
    [ObservableProperty] private int _trackDisplayLimit;

    /// <summary>
    /// The toggle text and tooltip are derived from this flag and are refreshed with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundEnrichToggleText))]
    [NotifyPropertyChangedFor(nameof(BackgroundEnrichToggleToolTip))]
    private bool _isBackgroundEnrichmentPaused;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingEnrichments))]
    private int _pendingEnrichmentCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReviewPendingButtonText))]
    private bool _isReviewPendingLaunchInProgress;

    /// <summary>
    /// Every Is...View property derives from the mode, so each one must be notified when the mode
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTracksView))]
    [NotifyPropertyChangedFor(nameof(IsArtistsView))]
    [NotifyPropertyChangedFor(nameof(IsAlbumsView))]
    [NotifyPropertyChangedFor(nameof(IsGenresView))]
    [NotifyPropertyChangedFor(nameof(IsMoodsView))]
    [NotifyPropertyChangedFor(nameof(IsLocationView))]
    [NotifyPropertyChangedFor(nameof(IsPlaylistsView))]
    [NotifyPropertyChangedFor(nameof(IsPlaylistEditorView))]
    [NotifyPropertyChangedFor(nameof(IsAlbumDetailView))]
    [NotifyPropertyChangedFor(nameof(IsNetworkView))]
    private LibraryViewMode _activeViewMode = LibraryViewMode.Tracks;

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private SortOption _sortOption = SortOption.DateAdded;
    [ObservableProperty] private bool _sortDescending = true;
    [ObservableProperty] private bool _isFacetSidebarVisible = true;

    /// <summary>
    /// Album detail view depends on the drill values, so a change to either one re-raises it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAlbumDetailView))]
    private string? _drillArtist;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAlbumDetailView))]
    private string? _drillAlbum;

    [ObservableProperty] private string? _drillGenre;

    partial void OnTrackDisplayLimitChanged(int value)
    {
        OnPropertyChanged(nameof(SelectedTrackDisplayLimitItem));
        // Not awaited. The limit is persisted and the list reloaded in the background.
        SaveDisplayLimitAndReloadAsync(value);
    }

    partial void OnIsReviewPendingLaunchInProgressChanged(bool value)
    {
        // The review commands' CanExecute reads this flag, so they are told to re-query it.
        ReviewPendingEnrichmentsCommand.NotifyCanExecuteChanged();
        ReviewPendingQueueCommand.NotifyCanExecuteChanged();
    }

    partial void OnSearchTextChanged(string value) => TriggerSearchDebounce();
    partial void OnSortOptionChanged(SortOption value)
    {
        OnPropertyChanged(nameof(SelectedSortOptionItem));
        // Sort changes go through the same debounced reload as typing in search.
        TriggerSearchDebounce();
    }
    partial void OnSortDescendingChanged(bool value) => TriggerSearchDebounce();

    partial void OnIsFacetSidebarVisibleChanged(bool value)
    {
        // Hiding the sidebar drops its facet filter so no hidden filter keeps narrowing the
        // results.
        if (!value)
        {
            _facetFilter = null;
            TriggerSearchDebounce();
        }
    }

    // ── Navigation Commands ─────────────────────────────────────────

    [RelayCommand]
    private Task NavigateToView(LibraryViewMode mode) => NavigateToViewAsync(mode);

    [RelayCommand]
    private Task GoBack() => GoBackAsync();

    [RelayCommand]
    private Task GoForward() => GoForwardAsync();
}
