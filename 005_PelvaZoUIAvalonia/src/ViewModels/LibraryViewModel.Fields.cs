using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Columns;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using PelvaZo.Services.LocalArtwork;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>The services and the working state the library view model's pieces share.</summary>
public partial class LibraryViewModel
{
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IPlatformShell _platformShell;
    private readonly ILibraryScanner _scanner;
    private readonly ILibraryFolderService _folderService;
    private readonly PlaybackControlsViewModel _playback;
    private readonly IMetadataEnrichmentService _enrichmentService;
    private readonly IEnrichmentReviewAssistanceService _reviewAssistanceService;
    private readonly ILibraryBrowseService _browseService;
    private readonly IAiLibrarySummaryService _summaryService;
    private readonly bool _isLocalMode;
    private readonly IRemoteWriteGate? _remoteWriteGate;
    private readonly INotificationService _notifications;
    private readonly IEnrichmentQueueService _enrichmentQueue;
    private readonly IPendingEnrichmentBulkAcceptanceService _pendingEnrichmentBulkAcceptanceService;
    private readonly IQueueService _queueService;
    private readonly IPlaylistService _playlistService;
    private readonly IDuplicateTrackDetectionService _duplicateDetector;
    private readonly ILocalArtworkResolver _artworkResolver;
    private readonly IArtworkCacheService _artworkCache;
    private readonly ITrackColumnService _columnService;
    private readonly ITrackFavoriteService _trackFavoriteService;
    private readonly ITrackRatingService _trackRatingService;
    private readonly IPlaylistGenerationBackgroundService _generationService;
    private readonly IArtistCompilationService _compilationService;
    private readonly QueueViewModel _queueViewModel;
    private readonly IConfirmationDialogService _confirmationDialogService;
    private readonly ITrackRemovalService _trackRemovalService;
    private readonly ISimilarityWarmupService _warmupService;
    private readonly ITrackEditService _trackEditService;
    private readonly IArtistCorrectionService _artistCorrectionService;

    private LibraryFilter? _facetFilter;
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _enrichCts;
    private long _libraryTrackLoadVersion;
    private int? _currentLoadedPlaylistId;
    private bool _disposed;

    private LibraryFollowController? _libraryFollowController;
    private TrackViewModel? _temporaryPlayingTrack;
    private bool _libraryFollowReloadRequired;

    private TrackViewModel[] _contextTracks = [];
    private int[] _contextTrackIds = [];
    private bool _contextIdsAllFavorite;
}
