using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// The library navigation both desktop front ends share: the shown view and drill-down, the back
/// and forward history behind the breadcrumb, the debounced reloads, and the merge of the facet
/// sidebar's filter into the primary one. Each front end loads its own grids and trees.
/// </summary>
public abstract partial class LibraryViewModelBase
{
    [ObservableProperty] private LibraryViewMode activeViewMode = LibraryViewMode.Tracks;
    [ObservableProperty] private string? drillArtist;
    [ObservableProperty] private string? drillAlbum;
    [ObservableProperty] private string? drillGenre;
    [ObservableProperty] private bool canGoBack;
    [ObservableProperty] private bool canGoForward;

    protected readonly IUiDispatcher _uiDispatcher;

    /// <summary>How long a burst of background invalidations is gathered before one reload.</summary>
    protected readonly TimeSpan _refreshDebounce;

    protected NavigationEntry? _currentEntry;
    protected CancellationTokenSource? _searchDebounce;
    protected CancellationTokenSource? _pendingRefreshCts;
    /// <summary>Raised while filters are cleared for a reveal, so the clears start no reload.</summary>
    protected bool _resettingForLibraryFollow;

    /// <param name="uiDispatcher">Runs the debounced reloads on the UI thread.</param>
    /// <param name="refreshDebounce">How long a burst of background invalidations is gathered.</param>
    protected LibraryViewModelBase(IUiDispatcher uiDispatcher, TimeSpan refreshDebounce)
    {
        _uiDispatcher = uiDispatcher;
        _refreshDebounce = refreshDebounce;
    }

    // ===== Navigation history =====

    /// <summary>
    /// One place in the library's history: the view, the "artist|album" drill context of an album
    /// drill-down (null otherwise), and the breadcrumb label.
    /// </summary>
    protected sealed record NavigationEntry(LibraryViewMode Mode, string? DrillContext, string Label);

    protected readonly Stack<NavigationEntry> _backStack = new();
    protected readonly Stack<NavigationEntry> _forwardStack = new();

    /// <summary>
    /// Unlike the public overload, this keeps the drill fields and the album artist filter, so
    /// callers set them before calling.
    /// </summary>
    protected async Task NavigateToViewAsync(LibraryViewMode mode, string label)
    {
        PushNavigationEntry(new NavigationEntry(mode, null, label));
        _forwardStack.Clear();
        UpdateNavState();
        ActiveViewMode = mode;
        await RefreshCurrentViewAsync();
    }

    [RelayCommand]
    private async Task GoBackAsync()
    {
        // Does nothing when there is no history.
        if (_backStack.Count == 0) return;
        // The current entry moves to the forward stack before the previous one is popped, so
        // Forward can return to it.
        if (_currentEntry is not null) _forwardStack.Push(_currentEntry);
        _currentEntry = _backStack.Pop();
        UpdateNavState();
        await RestoreNavigationEntryAsync(_currentEntry);
    }

    [RelayCommand]
    private async Task GoForwardAsync()
    {
        if (_forwardStack.Count == 0) return;
        // Mirrors GoBack: the current entry goes onto the back stack before the forward entry is
        // taken.
        if (_currentEntry is not null) _backStack.Push(_currentEntry);
        _currentEntry = _forwardStack.Pop();
        UpdateNavState();
        await RestoreNavigationEntryAsync(_currentEntry);
    }

    protected async Task RestoreNavigationEntryAsync(NavigationEntry entry)
    {
        // Only album drill-downs store a context, as "artist|album", and it is split on '|' to
        // restore both names.
        if (entry.DrillContext is { } ctx)
        {
            var parts = ctx.Split('|');
            DrillArtist = parts.Length > 0 ? parts[0] : null;
            DrillAlbum = parts.Length > 1 ? parts[1] : null;
            DrillGenre = null;
        }
        else if (entry.Mode == LibraryViewMode.Tracks && entry.Label.StartsWith("Genre ›"))
        {
            // The genre is read back from the label text, so this prefix must match the "Genre ›
            // {genre}" label built in the GenreSelected handler.
            DrillGenre = entry.Label["Genre › ".Length..];
            DrillArtist = null;
            DrillAlbum = null;
        }
        else
        {
            DrillArtist = null;
            DrillAlbum = null;
            DrillGenre = null;
        }

        BreadcrumbText = entry.Label;
        ActiveViewMode = entry.Mode;
        await RefreshCurrentViewAsync();
    }

    protected void PushNavigationEntry(NavigationEntry entry)
    {
        // The first navigation has no current entry, so the back stack stays empty and Back stays
        // disabled.
        if (_currentEntry is not null) _backStack.Push(_currentEntry);
        _currentEntry = entry;
    }

    protected void UpdateNavState()
    {
        CanGoBack = _backStack.Count > 0;
        CanGoForward = _forwardStack.Count > 0;
        BreadcrumbText = _currentEntry?.Label ?? string.Empty;
    }

    /// <summary>
    /// Modes with no entry here get an empty breadcrumb label.
    /// </summary>
    protected static string ViewModeName(LibraryViewMode mode) => mode switch
    {
        LibraryViewMode.Tracks => "All Tracks",
        LibraryViewMode.Artists => "Artists",
        LibraryViewMode.Albums => "Albums",
        LibraryViewMode.Genres => "Genres",
        LibraryViewMode.Moods => "Moods",
        LibraryViewMode.Location => "Location",
        LibraryViewMode.Playlists => "Playlists",
        LibraryViewMode.PlaylistEditor => "Playlist Editor",
        _ => string.Empty
    };

    // ===== Search Debouncing =====

    protected void TriggerSearchDebounce()
    {
        // While the library-follow reset is running, filter and facet changes schedule no refresh.
        if (_resettingForLibraryFollow) return;
        // Each trigger cancels the previous token, so only the last change within the window
        // survives.
        _searchDebounce?.Cancel();
        _searchDebounce = new CancellationTokenSource();
        var token = _searchDebounce.Token;

        // Waits 300 ms and refreshes only if no newer trigger has cancelled this token, so a burst
        // of filter or search changes causes a single reload. The wait ends on the default task
        // scheduler; the reload, which replaces the bound lists, runs on the UI thread.
        Task.Delay(300, token).ContinueWith(async _ =>
        {
            if (token.IsCancellationRequested) return;
            await _uiDispatcher.InvokeAsync(() => RefreshCurrentViewAsync());
        }, TaskScheduler.Default);
    }

    protected async Task RefreshCurrentViewAsync()
    {
        switch (ActiveViewMode)
        {
            case LibraryViewMode.Tracks:
                await LoadTracksAsync();
                break;
            case LibraryViewMode.Artists:
                await LoadArtistsAsync();
                break;
            case LibraryViewMode.Albums:
                // Album tracks are shown only when both artist and album are drilled into.
                // Otherwise the album grid is shown.
                if (DrillArtist is not null && DrillAlbum is not null)
                    await LoadTracksAsync();
                else
                    await LoadAlbumsAsync();
                break;
            case LibraryViewMode.Genres:
                await LoadGenresAsync();
                break;
            case LibraryViewMode.Moods:
                await LoadMoodsAsync();
                break;
            case LibraryViewMode.Location:
                await LoadLocationsAsync();
                break;
        }
    }

    /// <summary>
    /// Coalesces rapid-fire invalidations into a single view refresh. Each call cancels
    /// any pending delay and starts a new one, so a burst of events collapses into one reload.
    /// </summary>
    protected void ScheduleDebouncedRefresh()
    {
        // Cancelling the previous source makes its pending delay end as canceled, so only the
        // newest call reaches a reload.
        var cts = _pendingRefreshCts;
        cts?.Cancel();
        cts?.Dispose();

        var newCts = new CancellationTokenSource();
        _pendingRefreshCts = newCts;
        var token = newCts.Token;

        // The continuation runs on the synchronization context of the calling thread, so this
        // method is expected to be called from the UI thread.
        _ = Task.Delay(_refreshDebounce, token).ContinueWith(async t =>
        {
            if (t.IsCanceled)
            {
                return;
            }

            await _uiDispatcher.InvokeAsync(() =>
            {
                // Checked again on the dispatcher because a newer call may cancel this token after
                // the delay ended but before this runs.
                if (!token.IsCancellationRequested)
                {
                    RefreshCurrentViewAsync();
                }
            });
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Merge a primary filter with a facet sidebar filter (additive only).</summary>
    protected static LibraryFilter? MergeFilters(LibraryFilter? primary, LibraryFilter? facet)
    {
        // An empty side is dropped so the other is returned as it is, with no copy.
        if (facet is null || facet.IsEmpty) return primary;
        if (primary is null || primary.IsEmpty) return facet;

        // Genres and moods are merged; everything else is taken from the primary filter
        return new LibraryFilter
        {
            RequiredGenres = primary.RequiredGenres.Concat(facet.RequiredGenres).Distinct().ToList(),
            ExcludedGenres = primary.ExcludedGenres,
            RequiredSubgenres = primary.RequiredSubgenres,
            ExcludedSubgenres = primary.ExcludedSubgenres,
            RequiredMoods = primary.RequiredMoods.Concat(facet.RequiredMoods).Distinct().ToList(),
            ExcludedMoods = primary.ExcludedMoods,
            RequiredThemes = primary.RequiredThemes,
            ExcludedThemes = primary.ExcludedThemes,
            RequiredTags = primary.RequiredTags,
            ExcludedTags = primary.ExcludedTags,
            RequiredInstruments = primary.RequiredInstruments,
            ExcludedInstruments = primary.ExcludedInstruments,
            RequiredVocalTypes = primary.RequiredVocalTypes,
            RequiredProductionStyles = primary.RequiredProductionStyles,

            // Range constraints — primary wins
            EraRange = primary.EraRange,
            MinRating = primary.MinRating,
            PlayCountRange = primary.PlayCountRange,
            UnplayedOnly = primary.UnplayedOnly
        };
    }

    // ===== Loaders of the other views: each front end fills its own grids and trees =====

    protected abstract Task LoadArtistsAsync();
    protected abstract Task LoadAlbumsAsync();
    protected abstract Task LoadGenresAsync();
    protected abstract Task LoadMoodsAsync();
    protected abstract Task LoadLocationsAsync();
}
