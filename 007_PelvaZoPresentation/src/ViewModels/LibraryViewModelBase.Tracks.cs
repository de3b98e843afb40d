/*
 * Holds the services a library view model uses and loads its track list into Tracks.
 * LoadTracksForFollowAsync picks one of three sources: an album drill when artist and album are
 * both set, a genre drill, or a search over the filter-bar filter merged with the facet filter.
 * Each load snapshots the view state, builds rows on a worker thread, and drops its result if a
 * newer load started or the view mode changed meanwhile. It then replaces the list, marks the
 * playing row, sets a status message, asks the front end to follow the playing track and refreshes
 * facet counts. RefreshTrackRowAsync rebuilds a single row from the database in place.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Collections;
using PelvaZo.Presentation.Columns;
using PelvaZo.Presentation.Services;
using PelvaZo.Services.LocalArtwork;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// The library state and track loading both desktop front ends share, over each front end's own
/// track row type: the services the library view model receives, the track list, the load of the
/// tracks view and the refresh of one row after its track changed.
/// </summary>
/// <typeparam name="TTrack">The front end's track row view model.</typeparam>
public abstract partial class LibraryViewModelBase<TTrack> : LibraryViewModelBase
    where TTrack : class, IPlaybackTrackRow
{
    /// <summary>
    /// Besides serving per-call contexts in RefreshTrackRowAsync, this factory is also what the
    /// library-follow preferences are read from.
    /// </summary>
    protected readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    protected readonly ILibraryScanner _scanner;
    protected readonly ILibraryFolderService _folderService;
    protected readonly IMetadataEnrichmentService _enrichmentService;
    protected readonly IEnrichmentReviewAssistanceService _reviewAssistanceService;
    protected readonly ILibraryBrowseService _browseService;
    protected readonly IAiLibrarySummaryService _summaryService;
    /// <summary>
    /// True when no remote mode gate was given or the gate reports it is not remote.
    /// </summary>
    protected readonly bool _isLocalMode;
    protected readonly PelvaZo.Remote.Client.IRemoteWriteGate? _remoteWriteGate;
    protected readonly INotificationService _notifications;
    protected readonly IEnrichmentQueueService _enrichmentQueue;
    protected readonly IPendingEnrichmentBulkAcceptanceService _pendingEnrichmentBulkAcceptanceService;
    protected readonly IQueueService _queueService;
    protected readonly IPlaylistService _playlistService;
    protected readonly IDuplicateTrackDetectionService _duplicateDetector;
    protected readonly ILocalArtworkResolver _artworkResolver;
    protected readonly IArtworkCacheService _artworkCache;
    protected readonly ITrackColumnService _columnService;
    protected readonly ITrackFavoriteService _trackFavoriteService;
    protected readonly ITrackRatingService _trackRatingService;
    protected readonly IPlaylistGenerationBackgroundService _generationService;
    protected readonly IArtistCompilationService _compilationService;
    protected readonly IConfirmationDialogService _confirmationDialogService;
    protected readonly ITrackRemovalService _trackRemovalService;
    protected readonly ISimilarityWarmupService _warmupService;
    protected readonly ITrackEditService _trackEditService;
    protected readonly IArtistCorrectionService _artistCorrectionService;

    protected CancellationTokenSource? _scanCts;
    protected CancellationTokenSource? _enrichCts;
    /// <summary>
    /// Load counter: each load takes the next value and applies its rows only if the field still
    /// holds that value. Example: load A takes 5, load B starts and takes 6; when A finishes, 5 !=
    /// 6, so A returns false and B's rows win.
    /// </summary>
    protected int _libraryTrackLoadVersion;
    /// <summary>
    /// The facet sidebar's filter, merged with the filter-bar filter only on the plain search path,
    /// not in album or genre drills.
    /// </summary>
    protected LibraryFilter? _facetFilter;

    /// <summary>
    /// Replaced wholesale by each applied load; single rows are swapped by index in
    /// RefreshTrackRowAsync.
    /// </summary>
    public BulkObservableCollection<TTrack> Tracks { get; } = new();

    protected LibraryViewModelBase(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        ILibraryScanner scanner,
        ILibraryFolderService folderService,
        IMetadataEnrichmentService enrichmentService,
        IEnrichmentReviewAssistanceService reviewAssistanceService,
        ILibraryBrowseService browseService,
        IAiLibrarySummaryService summaryService,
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
        IConfirmationDialogService confirmationDialogService,
        ITrackRemovalService trackRemovalService,
        ISimilarityWarmupService warmupService,
        ITrackEditService trackEditService,
        IArtistCorrectionService artistCorrectionService,
        IUiDispatcher uiDispatcher,
        TimeSpan refreshDebounce,
        PelvaZo.Services.IRemoteModeGate? remoteModeGate,
        PelvaZo.Remote.Client.IRemoteWriteGate? remoteWriteGate)
        : base(uiDispatcher, refreshDebounce)
    {
        _contextFactory = contextFactory;
        // Stores the factory and starts an unawaited preference read.
        InitializeLibraryFollowPreferences(contextFactory);
        _scanner = scanner;
        _folderService = folderService;
        _enrichmentService = enrichmentService;
        _reviewAssistanceService = reviewAssistanceService;
        _browseService = browseService;
        _summaryService = summaryService;
        // Local unless a gate exists and reports IsRemote true.
        _isLocalMode = remoteModeGate is null or { IsRemote: false };
        _remoteWriteGate = remoteWriteGate;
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
        _confirmationDialogService = confirmationDialogService;
        _trackRemovalService = trackRemovalService;
        _warmupService = warmupService;
        _trackEditService = trackEditService;
        _artistCorrectionService = artistCorrectionService;
    }

    // ===== What the shared loaders read from each front end =====

    /// <summary>Builds the front end's row for a track.</summary>
    protected abstract TTrack CreateTrackViewModel(Track track);

    /// <summary>Builds the row for a search result; by default from its track alone.</summary>
    protected virtual TTrack CreateTrackViewModel(TrackSearchResult result) => CreateTrackViewModel(result.Track);

    /// <summary>The search text, sort, display cap and sidebar state of the front end's view.</summary>
    protected abstract string TrackSearchText { get; }
    protected abstract SortOption TrackSortOption { get; }
    protected abstract bool TrackSortDescending { get; }
    /// <summary>
    /// Zero or less means no display cap.
    /// </summary>
    protected abstract int TrackLimit { get; }
    protected abstract bool FacetSidebarShown { get; }

    /// <summary>The filter built from the front end's filter bar.</summary>
    protected abstract LibraryFilter BuildPrimaryFilter();

    /// <summary>The selected track row.</summary>
    protected abstract TTrack? SelectedTrackRow { get; set; }

    /// <summary>The id of the track the player plays, if any.</summary>
    protected abstract int? PlayingTrackId { get; }

    /// <summary>Takes the temporary row of the playing track out of the list.</summary>
    protected abstract void RemoveTemporaryTrack();

    /// <summary>Follows the playing track in the library.</summary>
    public abstract Task RequestLibraryFollowAsync(bool listReloaded = false);

    /// <summary>Refreshes the facet sidebar's counts for the given filter and search.</summary>
    protected abstract Task RefreshFacetSidebarAsync(LibraryFilter filter, string? searchText);

    /// <summary>Re-reads the background enrichment state into the status texts.</summary>
    protected abstract void UpdateBackgroundEnrichmentStatus();

    /// <summary>Re-counts the tracks with pending enrichments.</summary>
    protected abstract Task RefreshPendingCountAsync();

    /// <summary>
    /// Loads the current view's rows and applies them. Returns true when applied and false when
    /// superseded by a newer load or a view-mode change. The fetches ignore the token; it is
    /// checked once, after fetching, and a cancelled token throws instead of returning.
    /// </summary>
    protected async Task<bool> LoadTracksForFollowAsync(CancellationToken cancellationToken)
    {
        // Taken before any await so a later call gets a higher number.
        var loadVersion = ++_libraryTrackLoadVersion;
        // A switch to another view mode during the fetch also discards this result.
        var loadedMode = ActiveViewMode;
        LibraryFilter? combinedFilter = null;
        int? totalTrackCount = null;

        // Snapshot search/filter state for this load
        var drillArtist = DrillArtist;
        // Copied to locals so state edited during the awaits cannot mix into this load.
        var drillAlbum = DrillAlbum;
        var drillGenre = DrillGenre;
        var searchText = TrackSearchText;
        var sortOption = TrackSortOption;
        // Sort values captured with the rest so the search uses the state at the start of the
        // load.
        var sortDescending = TrackSortDescending;

        IReadOnlyList<TTrack> trackViewModels;
        var semanticMatchCount = 0;

        // Album drill needs both artist and album; an artist alone falls through to the genre or
        // search paths.
        if (drillArtist != null && drillAlbum != null)
        {
            // Drilled into an album — load tracks by album+artist
            trackViewModels = await Task.Run(async () =>
            {
                // Rows are created inside Task.Run, so CreateTrackViewModel runs off the UI
                // thread.
                var tracks = await _browseService.GetTracksByAlbumAsync(drillAlbum, drillArtist!, cancellationToken: default);
                return tracks.Select(t => CreateTrackViewModel(t)).ToList();
            });
        }
        else if (drillGenre != null)
        {
            trackViewModels = await Task.Run(async () =>
            {
                var tracks = await _browseService.GetTracksByGenreAsync(drillGenre, cancellationToken: default);
                return tracks.Select(t => CreateTrackViewModel(t)).ToList();
            });
        }
        else
        {
            // Normal track list with facet filter
            combinedFilter = MergeFilters(BuildPrimaryFilter(), _facetFilter);
            // Captured in a local for the worker lambda.
            var localFilter = combinedFilter;
            // Unbounded means no search text and no non-empty filter; only then is a display cap
            // used.
            var isUnbounded = string.IsNullOrWhiteSpace(searchText)
                              && (localFilter is null || localFilter.IsEmpty);
            // Example: TrackLimit 5000 gives a cap of 5000; TrackLimit 0 gives null, no cap.
            var searchResultLimit = TrackLimit <= 0 ? (int?)null : TrackLimit;
            // Searches and filtered lists get every match; only the plain full list is capped.
            var displayLimit = isUnbounded ? searchResultLimit : null;

            trackViewModels = await Task.Run(async () =>
            {
                var results = await _browseService.SearchTracksAsync(
                    searchText, localFilter, sortOption, sortDescending, displayLimit, cancellationToken: default);
                // Written inside the lambda and read after the await completes.
                semanticMatchCount = results.Count(r => r.IsSemanticMatch);
                return results.Select(r => CreateTrackViewModel(r)).ToList();
            });

            // A total is fetched only when a capped list came back full. Example: cap 5000 with
            // 5000 rows needs the total; 4999 rows means the list is already complete.
            if (isUnbounded
                && displayLimit.HasValue
                && trackViewModels.Count >= displayLimit.Value)
            {
                totalTrackCount = await Task.Run(() =>
                    _browseService.GetTotalTrackCountAsync(cancellationToken: default));
            }
        }

        // Throws OperationCanceledException before any UI state is touched.
        cancellationToken.ThrowIfCancellationRequested();
        // Superseded loads leave Tracks, status and sidebar untouched.
        if (loadVersion != _libraryTrackLoadVersion || loadedMode != ActiveViewMode)
        {
            return false;
        }

        // The temporary playing row goes before the list is replaced.
        RemoveTemporaryTrack();

        // Replaced in one call instead of per-item changes.
        Tracks.ReplaceAll(trackViewModels);

        // Mark currently playing track
        if (PlayingTrackId is { } playingId)
        {
            // The rows are new objects, so the playing flag must be set again.
            var playingTrack = Tracks.FirstOrDefault(t => t.Id == playingId);
            if (playingTrack is not null)
                playingTrack.IsCurrentlyPlaying = true;
        }

        // In the drill paths combinedFilter stays null, so only the search text counts there.
        var hasActiveSearchOrFilter = !string.IsNullOrWhiteSpace(searchText) || (combinedFilter is not null && !combinedFilter.IsEmpty);

        // Checked in order: truncated list, empty list, semantic hits, plain count. Example: cap
        // 5000 and a total of 12345 gives "Showing 5,000 of 12,345 tracks…" under a culture that
        // groups with commas.
        if (totalTrackCount is int total && Tracks.Count < total)
            StatusMessage = $"Showing {Tracks.Count:N0} of {total:N0} tracks — use search or filters to narrow results";
        else if (Tracks.Count == 0)
            StatusMessage = hasActiveSearchOrFilter
                ? "No tracks match the current search/filter."
                : "Library empty. Use File > Manage Folders to add music.";
        else if (semanticMatchCount > 0)
            StatusMessage = $"{Tracks.Count:N0} track{(Tracks.Count == 1 ? "" : "s")} ({semanticMatchCount} semantic matches)";
        else
            StatusMessage = $"{Tracks.Count:N0} track{(Tracks.Count == 1 ? "" : "s")}";

        // Re-evaluate follow state after the data has settled
        RequestLibraryFollowAsync(true);

        // Update facet sidebar counts
        if (FacetSidebarShown)
        {
            // Drill paths have no merged filter, so the filter-bar filter is rebuilt for the
            // counts.
            var f = combinedFilter ?? BuildPrimaryFilter();
            // Started without awaiting; the load reports success before the counts arrive.
            _ = RefreshFacetSidebarAsync(f, searchText);
        }

        // Only an applied load reaches here.
        return true;
    }

    /// <summary>
    /// Re-reads one track and swaps its row at the same index, so list position is kept. A track
    /// not in Tracks skips the read, and a failed read is swallowed; both cases still refresh the
    /// enrichment status and pending count.
    /// </summary>
    protected async Task RefreshTrackRowAsync(int trackId)
    {
        // Find index in Tracks
        var index = Tracks.Select((t, i) => new { t, i }).FirstOrDefault(x => x.t.Id == trackId)?.i ?? -1;
        if (index >= 0)
        {
            try
            {
                // A fresh context per call, read without change tracking.
                await using var context = await _contextFactory.CreateDbContextAsync();
                var updatedTrack = await context.Tracks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == trackId);
                if (updatedTrack != null)
                {
                    var newVm = CreateTrackViewModel(updatedTrack);
                    // Index assignment keeps the row in place instead of removing and re-inserting
                    // it.
                    Tracks[index] = newVm;
                    // If it's the selected track, update selection too
                    if (SelectedTrackRow?.Id == trackId)
                    {
                        // The old row object is no longer in the list, so the selection is pointed
                        // at its replacement.
                        SelectedTrackRow = newVm;
                    }
                }
            }
            catch
            {
                // Suppressed: row refresh is best-effort.
            }
        }

        // Runs whether or not a row was found or refreshed.
        UpdateBackgroundEnrichmentStatus();
        await RefreshPendingCountAsync();
    }
}
