/*
 * Runs the library browser: it wires the artist and album grids, genre and mood browsers, the
 * location tree and the facet sidebar into one navigable set of views. Changes to the search text,
 * the sort, the filter panel or the facets all go through TriggerSearchDebounce, so the shown view
 * reloads through one path. Drill-down handlers set the Drill* fields or the album grid's artist
 * filter before they navigate, so the target view loads already narrowed. The sort choices come
 * from the sortable active columns and are rebuilt whenever the columns change. When the playing
 * track changes, the now-playing highlight updates and a library-follow request starts.
 */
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
public partial class LibraryViewModel : LibraryViewModelBase<TrackViewModel>, ILibraryFollowSurface
{
    // ===== View mode =====

    [ObservableProperty]
    private int trackDisplayLimit = 5000;

    /// <summary>
    /// Built once from AvailableDisplayLimits, where 0 means no limit and shows as "All"; other
    /// values use N0 formatting in the current culture, so 5000 reads "5,000" in English.
    /// </summary>
    public IReadOnlyList<TrackDisplayLimitOption> TrackDisplayLimitOptions { get; } =
        AvailableDisplayLimits
            .Select(v => new TrackDisplayLimitOption(v, v == 0 ? "All" : v.ToString("N0")))
            .ToList();

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private SortOption sortOption = SortOption.Title;

    /// <summary>
    /// Emptied and refilled in place by RebuildSortOptions, so bindings keep the same collection
    /// instance.
    /// </summary>
    public ObservableCollection<SortOptionItem> AvailableSortOptions { get; } = new();

    // ===== Track views =====

    public GenreTreeViewModel GenreTree { get; } = new();
    public MoodBrowseViewModel MoodBrowse { get; } = new();
    public LocationTreeViewModel LocationTree { get; } = new();

    /// <summary>
    /// Most dependencies go straight to the base class; the two remote gates are optional and
    /// default to null.
    /// </summary>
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
        : base(contextFactory, scanner, folderService, enrichmentService, reviewAssistanceService,
            browseService, summaryService, notifications, enrichmentQueue, pendingEnrichmentBulkAcceptanceService,
            queueService, playlistService, duplicateDetector, artworkResolver, artworkCache, columnService,
            trackFavoriteService, trackRatingService, generationService, compilationService,
            confirmationDialogService, trackRemovalService, warmupService, trackEditService,
            artistCorrectionService, uiDispatcher, TimeSpan.FromMilliseconds(500), remoteModeGate, remoteWriteGate)
    {
        _playback = playback;
        Filter = filter;
        _queueViewModel = queueViewModel;
        ArtistGrid = new ArtistGridViewModel(artworkResolver);
        AlbumGrid = new AlbumGridViewModel(artworkResolver);
        FacetSidebar = new FacetedSidebarViewModel(browseService);

        // An empty facet selection is stored as null, so it applies no facet filter at all instead
        // of an empty one.
        FacetSidebar.FacetSelectionChanged += (_, facetFilter) =>
        {
            _facetFilter = facetFilter.IsEmpty ? null : facetFilter;
            TriggerSearchDebounce();
        };

        // These background services raise events off the UI thread; the handlers wired here turn
        // them into progress and status updates.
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
        // The sortable columns define the sort choices, so adding or removing a column changes
        // what can be picked.
        _columnService.ColumnsChanged += (_, _) => RebuildSortOptions();

        // Runs once at construction so the picker has items before any column change happens.
        RebuildSortOptions();

        // Wire drill-down events
        ArtistGrid.ArtistDrillDown += async (_, artist) =>
        {
            // The artist filter is set before navigating, so the album view loads already narrowed
            // to that artist; the label becomes the breadcrumb, such as "Albums › X".
            AlbumGrid.FilterArtist = artist.Name;
            await NavigateToViewAsync(LibraryViewMode.Albums, $"Albums › {artist.Name}");
        };

        AlbumGrid.AlbumDrillDown += async (_, album) =>
        {
            await NavigateToAlbumTracksAsync(album.Artist, album.Title);
        };

        GenreTree.GenreSelected += async (_, genre) =>
        {
            // Artist and album are cleared, so only the genre narrows the track list.
            DrillGenre = genre;
            DrillArtist = null;
            DrillAlbum = null;
            await NavigateToViewAsync(LibraryViewMode.Tracks, $"Genre › {genre}");
        };

        MoodBrowse.MoodSelectionChanged += async (_, _) => await ApplyMoodSelectionAsync(MoodBrowse);

        LocationTree.FolderSelected += async (_, folder) =>
        {
            // The folder's tracks load into the location tree itself, not into the main track
            // list.
            var tracks = await _browseService.GetTracksByFolderAsync(folder.Path);
            LocationTree.LoadTracks(tracks);
        };

        LocationTree.ExcludeFolderRequested += async (_, folder) =>
            await ToggleFolderExclusionAsync(folder.IsExcluded, folder.LibraryFolderId, folder.Path);

        LocationTree.RescanFolderRequested += async (_, folder) =>
            await RescanLocationFolderAsync(() => folder.LibraryFolderId);

        LocationTree.OpenFolderRequested += (_, folder) =>
        {
            // The path is wrapped in quotes so a path with spaces reaches explorer.exe as one
            // argument; any exception from starting the process is swallowed.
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
            await QueueLocationFolderAsync(folder.Path);

        _playback.PropertyChanged += (_, e) =>
        {
            // Only a change of the playing track matters here; the follow request is not awaited,
            // so this handler returns at once.
            if (e.PropertyName == "CurrentPlayingTrackId")
            {
                UpdateNowPlayingHighlight();
                _ = RequestLibraryFollowAsync();
            }
        };
        // A library-follow setting that changes (read again once Settings saved) applies at once.
        LibraryFollowSettingsChanged += (_, _) => _uiDispatcher.InvokeAsync(() => _ = RequestLibraryFollowAsync());

        // The count the main window's "Review pending (N)" shows, from the start.
        _ = RefreshPendingCountAsync();
    }

    /// <summary>A new search reloads the shown view after the typing pauses.</summary>
    partial void OnSearchTextChanged(string value) => TriggerSearchDebounce();

    /// <summary>
    /// A new sort (the picker or a column header) takes the direction its label names and reloads
    /// the list in that order.
    /// </summary>
    partial void OnSortOptionChanged(SortOption value)
    {
        // Each sort option carries its natural direction: if the picked item has Descending true,
        // the list sorts descending. If the value is not in the list, the current direction stays.
        // Changing SortDescending also raises its own change handler, which triggers another
        // debounced reload.
        SortDescending = AvailableSortOptions.FirstOrDefault(o => o.Value == value)?.Descending ?? SortDescending;
        TriggerSearchDebounce();
    }
    partial void OnSortDescendingChanged(bool value) => TriggerSearchDebounce();

    /// <summary>
    /// Showing the facets reloads the list, which fills them; hiding them drops their filter, so no
    /// hidden facet keeps narrowing the list.
    /// </summary>
    partial void OnIsFacetSidebarVisibleChanged(bool value)
    {
        // Clearing the facet filter on hide means hidden facets can never narrow the list.
        if (!value)
            _facetFilter = null;
        TriggerSearchDebounce();
    }

    // ===== Navigation Commands =====

    [RelayCommand]
    private Task NavigateToView(LibraryViewMode mode) => NavigateToViewAsync(mode);

    [RelayCommand]
    private async Task GoUpAsync()
    {
        // The album grid keeps its artist filter, so going up returns to the narrowed album list.
        // With FilterArtist "X" the label is "Albums › X"; with no artist filter it is plain
        // "Albums".
        var label = string.IsNullOrEmpty(AlbumGrid.FilterArtist) ? "Albums" : $"Albums › {AlbumGrid.FilterArtist}";
        DrillArtist = null;
        DrillAlbum = null;
        PushNavigationEntry(new NavigationEntry(LibraryViewMode.Albums, null, label));
        // Moving up is a new navigation step, so any forward history is dropped.
        _forwardStack.Clear();
        UpdateNavState();
        await LoadAlbumsAsync();
    }

    // ===== Sort Options =====

    private void RebuildSortOptions()
    {
        // The current choice is saved before Clear, so it can be restored if a column still offers
        // it.
        var current = SortOption;
        AvailableSortOptions.Clear();

        foreach (var col in _columnService.ActiveColumns)
        {
            // Columns without a SortBy value give no sort option.
            if (col.SortBy.HasValue)
                AvailableSortOptions.Add(new SortOptionItem(col.SortLabel, col.SortBy.Value, col.SortNaturallyDescending));
        }

        // Restore selection if the option is still available
        if (!AvailableSortOptions.Any(s => s.Value == current))
            SortOption = AvailableSortOptions.FirstOrDefault()?.Value ?? SortOption.Title;
        // The picker lost its selection with the Clear; it takes the sort up again.
        OnPropertyChanged(nameof(SortOption));
    }

    /// <summary>
    /// Command-started loads use the follow-aware path with no cancellation token, so a token
    /// cannot cancel them.
    /// </summary>
    [RelayCommand]
    public override Task LoadTracksAsync() => LoadTracksForFollowAsync(CancellationToken.None);
}
