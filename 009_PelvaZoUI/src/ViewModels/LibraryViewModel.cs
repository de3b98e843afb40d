using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Collections;
using PelvaZo.Presentation.Columns;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Data;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.UI.Services;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// Library browsing — Tracks, Artists, Albums, Genres, Location views with
/// drill-down navigation and full filter/search/sort capability.
/// </summary>
public partial class LibraryViewModel : LibraryViewModelBase, ILibraryFollowSurface
{
    // ===== View mode =====

    [ObservableProperty]
    private int trackDisplayLimit = 5000;

    /// <summary>
    /// The value 0 means no limit and is labelled "All". Other values use the "N0" format, so 5000
    /// shows as "5,000" under a culture that groups with commas.
    /// </summary>
    public IReadOnlyList<TrackDisplayLimitOption> TrackDisplayLimitOptions { get; } =
        AvailableDisplayLimits
            .Select(v => new TrackDisplayLimitOption(v, v == 0 ? "All" : v.ToString("N0")))
            .ToList();

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private SortOption sortOption = SortOption.Title;

    public ObservableCollection<SortOptionItem> AvailableSortOptions { get; } = new();

    // ===== Navigation history =====

    /// <summary>
    /// One place in the library's history: the view, the "artist|album" drill context of an album
    /// drill-down (null otherwise), and the breadcrumb label.
    /// </summary>
    private sealed record NavigationEntry(LibraryViewMode Mode, string? DrillContext, string Label);

    private readonly Stack<NavigationEntry> _backStack = new();
    private readonly Stack<NavigationEntry> _forwardStack = new();

    // ===== Track views =====

    public BulkObservableCollection<TrackViewModel> Tracks { get; } = new();
    public GenreTreeViewModel GenreTree { get; } = new();
    public MoodBrowseViewModel MoodBrowse { get; } = new();
    public LocationTreeViewModel LocationTree { get; } = new();

    public LibraryViewModel(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        ILibraryScanner scanner,
        ILibraryFolderService folderService,
        PlaybackControlsViewModel playback,
        IMetadataEnrichmentService enrichmentService,
        IEnrichmentReviewAssistanceService reviewAssistanceService,
        ILibraryBrowseService browseService,
        IAiLibrarySummaryService summaryService,
        LibraryFilterViewModel filter,
        INotificationService notifications,
        IEnrichmentQueueService enrichmentQueue,
        IPendingEnrichmentBulkAcceptanceService pendingEnrichmentBulkAcceptanceService,
        IQueueService queueService,
        IPlaylistService playlistService,
        IDuplicateTrackDetectionService duplicateDetector,
        ILocalArtworkResolver artworkResolver,
        IArtworkCacheService artworkCache,
        ITrackColumnService columnService,
        ITrackFavoriteService trackFavoriteService,
        ITrackRatingService trackRatingService,
        IPlaylistGenerationBackgroundService generationService,
        IArtistCompilationService compilationService,
        QueueViewModel queueViewModel,
        IConfirmationDialogService confirmationDialogService,
        ITrackRemovalService trackRemovalService,
        ISimilarityWarmupService warmupService,
        ITrackEditService trackEditService,
        IArtistCorrectionService artistCorrectionService,
        Presentation.Services.IUiDispatcher uiDispatcher,
        PelvaZo.Services.IRemoteModeGate? remoteModeGate = null,
        PelvaZo.Remote.Client.IRemoteWriteGate? remoteWriteGate = null)
    {
        _contextFactory = contextFactory;
        _uiDispatcher = uiDispatcher;
        InitializeLibraryFollowPreferences(contextFactory);
        _scanner = scanner;
        _folderService = folderService;
        _playback = playback;
        _enrichmentService = enrichmentService;
        _reviewAssistanceService = reviewAssistanceService;
        _browseService = browseService;
        _summaryService = summaryService;
        // With no remote-mode gate supplied, the view model runs in local mode.
        _isLocalMode = remoteModeGate is null or { IsRemote: false };
        _remoteWriteGate = remoteWriteGate;
        Filter = filter;
        _notifications = notifications;
        _enrichmentQueue = enrichmentQueue;
        _pendingEnrichmentBulkAcceptanceService = pendingEnrichmentBulkAcceptanceService;
        _queueService = queueService;
        _playlistService = playlistService;
        _duplicateDetector = duplicateDetector;
        _artworkResolver = artworkResolver;
        _artworkCache = artworkCache;
        _columnService = columnService;
        _trackFavoriteService = trackFavoriteService;
        _trackRatingService = trackRatingService;
        _generationService = generationService;
        _compilationService = compilationService;
        _queueViewModel = queueViewModel;
        _confirmationDialogService = confirmationDialogService;
        _trackRemovalService = trackRemovalService;
        _warmupService = warmupService;
        _trackEditService = trackEditService;
        _artistCorrectionService = artistCorrectionService;
        ArtistGrid = new ArtistGridViewModel(artworkResolver);
        AlbumGrid = new AlbumGridViewModel(artworkResolver);
        FacetSidebar = new FacetedSidebarViewModel(browseService);

        FacetSidebar.FacetSelectionChanged += (_, facetFilter) =>
        {
            // An empty facet selection is stored as null, not as an empty filter.
            _facetFilter = facetFilter.IsEmpty ? null : facetFilter;
            TriggerSearchDebounce();
        };

        _enrichmentQueue.TrackEnriched += OnTrackEnrichedBackground;
        _enrichmentQueue.QueueDrained += OnQueueDrainedBackground;
        _enrichmentQueue.PauseStateChanged += OnBackgroundPauseStateChanged;
        _enrichmentService.SourceCooldownStarted += OnSourceCooldownStarted;
        _enrichmentService.SourceCooldownEnded += OnSourceCooldownEnded;
        _pendingEnrichmentBulkAcceptanceService.Started += OnPendingAutoAcceptStarted;
        _pendingEnrichmentBulkAcceptanceService.ProgressChanged += OnPendingAutoAcceptProgressChanged;
        _pendingEnrichmentBulkAcceptanceService.Completed += OnPendingAutoAcceptCompleted;
        _trackFavoriteService.FavoriteChanged += OnTrackFavoriteChanged;
        _trackRatingService.RatingChanged += OnTrackRatingChanged;
        _generationService.Started += OnPlaylistGenerationStarted;
        _generationService.ProgressChanged += OnPlaylistGenerationProgress;
        _generationService.Completed += OnPlaylistGenerationCompleted;

        Filter.FilterChanged += (_, _) => TriggerSearchDebounce();
        _columnService.ColumnsChanged += (_, _) => RebuildSortOptions();

        // Builds the initial list. Later rebuilds follow ColumnsChanged.
        RebuildSortOptions();

        // Wire drill-down events
        ArtistGrid.ArtistDrillDown += async (_, artist) =>
        {
            // The filter is set before navigating so the album load that follows is already
            // restricted to this artist.
            AlbumGrid.FilterArtist = artist.Name;
            await NavigateToViewAsync(LibraryViewMode.Albums, $"Albums › {artist.Name}");
        };

        AlbumGrid.AlbumDrillDown += async (_, album) =>
        {
            await NavigateToAlbumTracksAsync(album);
        };

        GenreTree.GenreSelected += async (_, genre) =>
        {
            DrillGenre = genre;
            DrillArtist = null;
            DrillAlbum = null;
            // A genre pick clears any artist or album drill, so the track view is filtered by
            // genre alone.
            await NavigateToViewAsync(LibraryViewMode.Tracks, $"Genre › {genre}");
        };

        MoodBrowse.MoodSelectionChanged += async (_, _) =>
        {
            var required = MoodBrowse.MoodChips
                .Where(m => m.IsRequired).Select(m => m.Value).ToList();
            var excluded = MoodBrowse.MoodChips
                .Where(m => m.IsExcluded).Select(m => m.Value).ToList();

            if (required.Count > 0 || excluded.Count > 0)
            {
                _facetFilter = new LibraryFilter
                {
                    RequiredMoods = required,
                    ExcludedMoods = excluded
                };
                // The mood filter replaces any drill context, so the track list reflects only the
                // mood chips.
                DrillGenre = null;
                DrillArtist = null;
                DrillAlbum = null;
                // The label uses the first required mood, then the first excluded one. "Mood" is
                // the fallback, though this branch always has at least one of them.
                var moodLabel = required.FirstOrDefault() ?? excluded.FirstOrDefault() ?? "Mood";
                await NavigateToViewAsync(LibraryViewMode.Tracks, $"Mood › {moodLabel}");
            }
            else
            {
                // When every mood chip is cleared, tracks reload in place and no history entry is
                // pushed.
                _facetFilter = null;
                await LoadTracksAsync();
            }
        };

        LocationTree.FolderSelected += async (_, folder) =>
        {
            var tracks = await _browseService.GetTracksByFolderAsync(folder.Path);
            LocationTree.LoadTracks(tracks);
        };

        LocationTree.ExcludeFolderRequested += async (_, folder) =>
        {
            if (folder.IsExcluded)
            {
                await _browseService.IncludeFolderAsync(folder.LibraryFolderId, folder.Path);
            }
            else
            {
                await _browseService.ExcludeFolderAsync(folder.LibraryFolderId, folder.Path);
            }

            // Refresh the location tree to reflect exclusion changes
            await LoadLocationsAsync();
        };

        LocationTree.RescanFolderRequested += async (_, folder) =>
        {
            _scanCts = new CancellationTokenSource();
            var ct = _scanCts.Token;

            IsScanning = true;

            // Progress<T> captures the current synchronization context when it is constructed and
            // posts each report there.
            var progress = new Progress<ScanProgress>(p =>
            {
                // The integer percentage truncates, so 37 of 150 gives 24. A zero total gives 0
                // instead of dividing by zero.
                ScanProgress = p.Total > 0 ? (int)(100.0 * p.Processed / p.Total) : 0;
                ScanStatusDetail =
                    $"Rescanning: {p.Processed}/{p.Total}";
                StatusMessage = ScanStatusDetail;
            });

            try
            {
                await _scanner.RescanFolderAsync(
                    folder.LibraryFolderId, progress, ct);
                await LoadLocationsAsync();
                _notifications.Show("Rescan complete",
                    NotificationType.Success, 3000);
            }
            catch (Exception ex)
            {
                _notifications.Show($"Rescan error: {ex.Message}",
                    NotificationType.Error, 3000);
            }
            finally
            {
                // The scan state is reset whether the rescan succeeds, fails or is cancelled.
                IsScanning = false;
                ScanProgress = 0;
                ScanStatusDetail = string.Empty;
                _scanCts = null;
            }
        };

        LocationTree.OpenFolderRequested += (_, folder) =>
        {
            try
            {
                // Use explorer.exe directly — more reliable than ProcessStartInfo
                // with UseShellExecute on Windows shell verbs.
                System.Diagnostics.Process.Start("explorer.exe", $"\"{folder.Path}\"");
            }
            catch
            {
                // Silently fail if folder doesn't exist or can't be opened
            }
        };

        LocationTree.QueueFolderRequested += async (_, folder) =>
        {
            var tracks = await _browseService.GetTracksByFolderAsync(folder.Path);
            await _queueService.AddTracksAsync(tracks.Select(t => t.Id));
            await RefreshQueueIfVisibleAsync();
            // The notification shows only the last path segment of the folder, and the count of
            // tracks found.
            _notifications.Show($"Queued {tracks.Count} track(s) from {System.IO.Path.GetFileName(folder.Path)}",
                NotificationType.Info, 2000);
        };

        _playback.PropertyChanged += (_, e) =>
        {
            // The match is by property-name string, so renaming CurrentPlayingTrackId on the
            // playback view model stops the highlight from updating.
            if (e.PropertyName == "CurrentPlayingTrackId")
            {
                UpdateNowPlayingHighlight();
                _ = RequestLibraryFollowAsync();
            }
        };
    }

    // ===== Navigation Commands =====

    [RelayCommand]
    public async Task NavigateToViewAsync(LibraryViewMode mode)
    {
        DrillArtist = null;
        DrillAlbum = null;
        DrillGenre = null;

        // The artist filter from an artist drill-down carries over only into the Albums view.
        if (mode != LibraryViewMode.Albums)
            AlbumGrid.FilterArtist = null;

        PushNavigationEntry(new NavigationEntry(mode, null, ViewModeName(mode)));
        // A new navigation discards forward history, as a browser does.
        _forwardStack.Clear();
        UpdateNavState();
        ActiveViewMode = mode;
        await RefreshCurrentViewAsync();
    }

    /// <summary>
    /// Unlike the public overload, this keeps the drill fields and the album artist filter, so
    /// callers set them before calling.
    /// </summary>
    private async Task NavigateToViewAsync(LibraryViewMode mode, string label)
    {
        PushNavigationEntry(new NavigationEntry(mode, null, label));
        _forwardStack.Clear();
        UpdateNavState();
        ActiveViewMode = mode;
        await RefreshCurrentViewAsync();
    }
    private async Task NavigateToAlbumTracksAsync(AlbumSummary album)
    {
        DrillArtist = album.Artist;
        DrillAlbum = album.Title;
        DrillGenre = null;

        // FilterArtist is still set when the album was reached through an artist, so the
        // breadcrumb names that path.
        var label = string.IsNullOrEmpty(AlbumGrid.FilterArtist)
            ? $"Albums › {album.Artist} › {album.Title}"
            : $"Artists › {AlbumGrid.FilterArtist} › {album.Title}";

        // The entry keeps mode Albums, not Tracks. On restore, RefreshCurrentViewAsync shows
        // tracks because both drill names come back from the context.
        PushNavigationEntry(new NavigationEntry(LibraryViewMode.Albums,
            $"{album.Artist}|{album.Title}", label));
        _forwardStack.Clear();
        UpdateNavState();
        ActiveViewMode = LibraryViewMode.Albums;
        await LoadTracksAsync();
    }

    [RelayCommand]
    private async Task GoUpAsync()
    {
        // Keeps AlbumGrid.FilterArtist and ActiveViewMode, so going up returns to the
        // artist-filtered album grid.
        var label = string.IsNullOrEmpty(AlbumGrid.FilterArtist) ? "Albums" : $"Albums › {AlbumGrid.FilterArtist}";
        DrillArtist = null;
        DrillAlbum = null;
        PushNavigationEntry(new NavigationEntry(LibraryViewMode.Albums, null, label));
        _forwardStack.Clear();
        UpdateNavState();
        await LoadAlbumsAsync();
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

    private async Task RestoreNavigationEntryAsync(NavigationEntry entry)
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

    private void PushNavigationEntry(NavigationEntry entry)
    {
        // The first navigation has no current entry, so the back stack stays empty and Back stays
        // disabled.
        if (_currentEntry is not null) _backStack.Push(_currentEntry);
        _currentEntry = entry;
    }

    private void UpdateNavState()
    {
        CanGoBack = _backStack.Count > 0;
        CanGoForward = _forwardStack.Count > 0;
        BreadcrumbText = _currentEntry?.Label ?? string.Empty;
    }

    /// <summary>
    /// Modes with no entry here get an empty breadcrumb label.
    /// </summary>
    private static string ViewModeName(LibraryViewMode mode) => mode switch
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

    // ===== Sort Options =====

    private void RebuildSortOptions()
    {
        // The selection is captured before Clear, because clearing the bound collection can change
        // SortOption.
        var current = SortOption;
        AvailableSortOptions.Clear();

        foreach (var col in _columnService.ActiveColumns)
        {
            // Only columns that declare a sort key become sort options.
            if (col.SortBy.HasValue)
                AvailableSortOptions.Add(new SortOptionItem(col.SortLabel, col.SortBy.Value));
        }

        // Restore selection if the option is still available
        if (!AvailableSortOptions.Any(s => s.Value == current))
            SortOption = AvailableSortOptions.FirstOrDefault()?.Value ?? SortOption.Title;
    }

    // ===== Search Debouncing =====

    private void TriggerSearchDebounce()
    {
        // While the library-follow reset is running, filter and facet changes schedule no refresh.
        if (_resettingForLibraryFollow) return;
        // Each trigger cancels the previous token, so only the last change within the window
        // survives.
        _searchDebounce?.Cancel();
        _searchDebounce = new CancellationTokenSource();
        var token = _searchDebounce.Token;

        // Waits 300 ms and refreshes only if no newer trigger has cancelled this token, so a burst
        // of filter or search changes causes a single reload. The continuation runs on the default
        // task scheduler, not on the calling thread.
        Task.Delay(300, token).ContinueWith(async _ =>
        {
            if (token.IsCancellationRequested) return;
            await RefreshCurrentViewAsync();
        }, TaskScheduler.Default);
    }

    private async Task RefreshCurrentViewAsync()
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

    [RelayCommand]
    public override Task LoadTracksAsync() => LoadTracksForFollowAsync(CancellationToken.None);
}
