using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// What the views bind and the shell subscribes to: the shown view, the selection, the navigation
/// and generation state, and the requests for windows only the view can open.
/// </summary>
public partial class LibraryViewModel
{
    public LibraryFilterViewModel Filter { get; }
    public ArtistGridViewModel ArtistGrid { get; }
    public AlbumGridViewModel AlbumGrid { get; }
    public FacetedSidebarViewModel FacetSidebar { get; }

    [ObservableProperty] private TrackViewModel? _selectedTrack;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private bool _isInitialLoadInProgress = true;
    [ObservableProperty] private string _temporaryPlayingTrackNotice = string.Empty;

    [ObservableProperty] private bool _isPlaylistGenerating;
    [ObservableProperty] private string _playlistGenerationStatusText = string.Empty;
    [ObservableProperty] private bool _isPlaylistGenerationProgressIndeterminate = true;
    [ObservableProperty] private int _playlistGenerationProgressCurrent;
    [ObservableProperty] private int _playlistGenerationProgressTotal = 100;

    public bool IsTracksView => ActiveViewMode == LibraryViewMode.Tracks;
    public bool IsArtistsView => ActiveViewMode == LibraryViewMode.Artists;
    /// <summary>The album grid; an album drilled into shows as the album detail instead.</summary>
    public bool IsAlbumsView => ActiveViewMode == LibraryViewMode.Albums;
    public bool IsAlbumDetailView => ActiveViewMode == LibraryViewMode.Albums && DrillAlbum is not null;
    public bool IsGenresView => ActiveViewMode == LibraryViewMode.Genres;
    public bool IsMoodsView => ActiveViewMode == LibraryViewMode.Moods;
    public bool IsLocationView => ActiveViewMode == LibraryViewMode.Location;
    public bool IsPlaylistsView => ActiveViewMode == LibraryViewMode.Playlists;
    public bool IsPlaylistEditorView => ActiveViewMode == LibraryViewMode.PlaylistEditor;
    public bool IsNetworkView => ActiveViewMode == LibraryViewMode.Network;

    public bool HasPendingEnrichments => PendingEnrichmentCount > 0;
    public string BackgroundEnrichToggleText => IsBackgroundEnrichmentPaused ? "Resume enrichment" : "Pause enrichment";
    public string BackgroundEnrichToggleToolTip => IsBackgroundEnrichmentPaused
        ? "Resume background metadata enrichment"
        : "Pause background metadata enrichment";
    public string ReviewPendingButtonText => IsReviewPendingLaunchInProgress
        ? "Opening review…"
        : $"Review pending ({PendingEnrichmentCount:N0})";

    public SortOptionItem? SelectedSortOptionItem
    {
        get => AvailableSortOptions.FirstOrDefault(o => o.Value == SortOption);
        set
        {
            if (value is not null)
                (SortOption, SortDescending) = (value.Value, value.Descending);
        }
    }

    public TrackDisplayLimitOption? SelectedTrackDisplayLimitItem
    {
        get => TrackDisplayLimitOptions.FirstOrDefault(o => o.Value == TrackDisplayLimit);
        set
        {
            if (value is not null)
                TrackDisplayLimit = value.Value;
        }
    }

    public event Action? ScanFoldersRequested;
    public event Action? GenerateDynamicPlaylistRequested;
    /// <summary>Raised with the track ids and a label for the view to open re-enrichment.</summary>
    public event Action<IReadOnlyList<int>, string>? ReEnrichmentRequested;
    public event Action<int>? ViewTrackDetailsRequested;
    public event Action<ArtistCardViewModel>? ViewArtistDetailsRequested;
    public event Action<AlbumCardViewModel>? ViewAlbumDetailsRequested;
    public event Action<string>? RenameArtistRequested;

    /// <summary>Raised when the library finds that the shown columns should be rebuilt.</summary>
    public event EventHandler? ColumnsAutoDiscovered;

    /// <summary>Shows the review of pending enrichments and completes when the user closes it; set by the view.</summary>
    public Func<IReadOnlyList<PendingEnrichmentDto>, bool, Task>? ReviewEnrichmentRequested { get; set; }

    /// <summary>Shows the artist-name review and tells whether anything changed; set by the view.</summary>
    public Func<string, Task<bool>>? ArtistNamesReviewRequested { get; set; }

    /// <summary>
    /// The facet sidebar's ticked values as a filter: ticked genres and moods are required; other
    /// dimensions narrow nothing.
    /// </summary>
    private LibraryFilter BuildFacetFilter()
    {
        IReadOnlyList<string> Selected(string dimension) => FacetSidebar.FacetGroups
            .Where(g => g.Name == dimension)
            .SelectMany(g => g.Items)
            .Where(i => i.IsSelected)
            .Select(i => i.Value)
            .ToList();

        return new LibraryFilter
        {
            RequiredGenres = Selected("Genre"),
            RequiredMoods = Selected("Mood")
        };
    }
}
