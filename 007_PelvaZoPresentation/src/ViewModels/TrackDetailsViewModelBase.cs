/*
 * Loads one track's full details, turns its raw stats into display strings, and shows them beside
 * its similar tracks and all playlists; in local mode it also edits and saves the track's
 * metadata. The constructor subscribes to favorite, rating and write-gate events, and each handler
 * marshals its update through the subclass's UI-thread hook. LoadAsync fills all state, raises
 * change notifications for the plain properties itself, and may start a fire-and-forget similarity
 * computation. SaveEditsAsync sends only changed fields and calls LoadAsync again on success.
 * Dispose must run to undo the event subscriptions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// The track details page both desktop front ends share. Each front end keeps its playback view
/// model, its UI thread and the dialogs that the similar-track playlist and details actions open.
/// </summary>
public abstract partial class TrackDetailsViewModelBase : ObservableObject, IDisposable
{
    protected readonly ILibraryBrowseService _browseService;
    protected readonly IQueueService _queueService;
    protected readonly IPlaylistService _playlistService;
    protected readonly INotificationService _notifications;
    protected readonly PelvaZo.Services.LocalArtwork.ILocalArtworkResolver _resolver;
    protected readonly ITrackFavoriteService _trackFavoriteService;
    protected readonly ITrackRatingService _trackRatingService;
    protected readonly ISimilarityWarmupService _warmupService;
    protected readonly ITrackEditService _trackEditService;
    /// <summary>
    /// Null means local mode, and then writes count as always enabled.
    /// </summary>
    private readonly IRemoteWriteGate? _remoteWriteGate;
    /// <summary>
    /// Fixed for the page's lifetime; the event handlers ignore events for any other track id.
    /// </summary>
    private readonly int _trackId;

    [ObservableProperty]
    private bool isLoading = true;

    [ObservableProperty]
    private bool isComputingSimilarity;

    [ObservableProperty]
    private Track? track;

    [ObservableProperty]
    private string? artworkPath;

    [ObservableProperty]
    private bool isFavorite;

    [ObservableProperty]
    private int? userRating;

    [ObservableProperty]
    private bool isEditing;

    [ObservableProperty]
    private bool isSaving;

    /// <summary>
    /// Reset to true each time EnterEditMode runs.
    /// </summary>
    [ObservableProperty]
    private bool writeToFile = true;

    // Edit fields
    [ObservableProperty]
    private string editTitle = "";

    [ObservableProperty]
    private string editArtist = "";

    [ObservableProperty]
    private string editAlbum = "";

    [ObservableProperty]
    private string editAlbumArtist = "";

    [ObservableProperty]
    private string editYear = "";

    [ObservableProperty]
    private string editTrackNumber = "";

    [ObservableProperty]
    private string editDiscNumber = "";

    [ObservableProperty]
    private string editBpm = "";

    [ObservableProperty]
    private string editGenres = "";

    [ObservableProperty]
    private string editUserNotes = "";

    /// <summary>
    /// These plain properties raise no notifications of their own; LoadAsync raises them by name
    /// once every value is set.
    /// </summary>
    public string DurationFormatted { get; private set; } = "—";
    public string FileSizeFormatted { get; private set; } = "—";
    public string TotalPlayTimeFormatted { get; private set; } = "—";
    public double CompletionPercent { get; private set; }
    public IReadOnlyList<PlayHistory> RecentHistory { get; private set; } = Array.Empty<PlayHistory>();
    public IReadOnlyList<SimilarTrackRecommendation> SimilarTracks { get; private set; } = Array.Empty<SimilarTrackRecommendation>();
    public IReadOnlyList<Playlist> Playlists { get; private set; } = Array.Empty<Playlist>();

    public bool HasSimilarTracks => SimilarTracks.Count > 0;
    public bool HasProcessingStatus => Track?.ProcessingStatus is not null;
    public bool WritesEnabled => _remoteWriteGate?.WritesEnabled ?? true;
    public bool IsLocalMode => _remoteWriteGate is null;

    protected TrackDetailsViewModelBase(int trackId, ILibraryBrowseService browseService, IQueueService queueService, IPlaylistService playlistService, INotificationService notifications, PelvaZo.Services.LocalArtwork.ILocalArtworkResolver resolver, ITrackFavoriteService trackFavoriteService, ITrackRatingService trackRatingService, ISimilarityWarmupService warmupService, ITrackEditService trackEditService)
    {
        _trackId = trackId;
        _browseService = browseService;
        _queueService = queueService;
        _playlistService = playlistService;
        _notifications = notifications;
        _resolver = resolver;
        _trackFavoriteService = trackFavoriteService;
        _trackRatingService = trackRatingService;
        _warmupService = warmupService;
        _trackEditService = trackEditService;

        // The gate comes only from the favorite service; if that service does not implement
        // IRemoteWriteAware, the page runs in local mode.
        _remoteWriteGate = (trackFavoriteService as IRemoteWriteAware)?.WriteGate;

        // These subscriptions tie this object to the services until Dispose removes them.
        _trackFavoriteService.FavoriteChanged += OnTrackFavoriteChanged;
        _trackRatingService.RatingChanged += OnTrackRatingChanged;
        if (_remoteWriteGate is not null)
            _remoteWriteGate.WritesEnabledChanged += OnWritesEnabledChanged;
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;

        // If the track is null, the stats keep their earlier values, but similar tracks and
        // playlists still load.
        Track = await _browseService.GetTrackWithFullDetailsAsync(_trackId, cancellationToken);

        if (Track is not null)
        {
            IsFavorite = Track.IsFavorite;
            UserRating = Track.UserRating;
            DurationFormatted = FormatMs(Track.DurationMs);
            FileSizeFormatted = FormatBytes(Track.FileSizeBytes);
            TotalPlayTimeFormatted = FormatMs(Track.TotalPlayDurationMs);
            // Zero plays gives 0 rather than dividing by zero; 7 completions of 9 plays gives
            // 77.8.
            CompletionPercent = Track.PlayCount > 0
                ? Math.Round(100d * Track.CompletedCount / Track.PlayCount, 1)
                : 0;
            // Keeps the ten newest plays; a null history gives an empty list.
            RecentHistory = Track.PlayHistories?
                .OrderByDescending(ph => ph.PlayedAt)
                .Take(10)
                .ToList() ?? [];
            // Resolution runs on a worker thread; art found next to the file wins over the track's
            // URL.
            var resolvedArt = await Task.Run(() => _resolver.ResolveAlbumArt(Track.FilePath));
            ArtworkPath = resolvedArt ?? Track.ArtworkUrl;
        }

        SimilarTracks = await _browseService.GetSimilarTracksAsync(_trackId, cancellationToken);
        Playlists = await _playlistService.GetAllPlaylistsAsync(cancellationToken);

        IsLoading = false;
        OnPropertyChanged(nameof(HasProcessingStatus));
        OnPropertyChanged(nameof(DurationFormatted));
        OnPropertyChanged(nameof(FileSizeFormatted));
        OnPropertyChanged(nameof(TotalPlayTimeFormatted));
        OnPropertyChanged(nameof(CompletionPercent));
        OnPropertyChanged(nameof(RecentHistory));
        OnPropertyChanged(nameof(SimilarTracks));
        OnPropertyChanged(nameof(HasSimilarTracks));
        OnPropertyChanged(nameof(Playlists));

        // Runs only in local mode, with no stored recommendations and at least one genre; it is
        // not awaited, so loading finishes first.
        if (IsLocalMode && SimilarTracks.Count == 0 && Track?.Genres is { Count: > 0 })
        {
            _ = ComputeSimilarityInBackgroundAsync();
        }
    }

    private async Task ComputeSimilarityInBackgroundAsync()
    {
        try
        {
            // Set inside the try so the finally block clears it even if the computation throws.
            IsComputingSimilarity = true;

            await _warmupService.ComputeSimilarityForTrackAsync(_trackId);

            // Queried again so the list shows the results the computation just produced.
            var updated = await _browseService.GetSimilarTracksAsync(_trackId);
            SimilarTracks = updated;
            OnPropertyChanged(nameof(SimilarTracks));
            OnPropertyChanged(nameof(HasSimilarTracks));
        }
        catch (Exception)
        {
            // Similarity computation is best-effort; the list simply stays empty
        }
        finally
        {
            IsComputingSimilarity = false;
        }
    }

    [RelayCommand]
    public async Task PlaySimilarTrackAsync(SimilarTrackRecommendation rec)
    {
        // GetSimilarTracksAsync doesn't load relations, so fetch the full track for correct display
        var track = await _browseService.GetTrackWithFullDetailsAsync(rec.TrackId);
        // A track deleted since the list loaded is skipped silently.
        if (track is null) return;
        await PlayTrackAsync(track);
    }

    [RelayCommand]
    public async Task PlayNextSimilarTrackAsync(SimilarTrackRecommendation rec)
    {
        // Only the id is needed to queue, so no full track is fetched here.
        await _queueService.InsertNextAsync(rec.TrackId);
        _notifications.Show($"Playing next: {rec.TrackTitle}", NotificationType.Success);
    }

    [RelayCommand]
    public async Task QueueSimilarTrackAsync(SimilarTrackRecommendation rec)
    {
        await _queueService.AddTrackAsync(rec.TrackId);
        _notifications.Show($"Added to queue: {rec.TrackTitle}", NotificationType.Success);
    }

    [RelayCommand]
    public async Task ToggleFavoriteAsync()
    {
        if (Track is null) return;
        // IsFavorite is not set here; it changes when the service raises FavoriteChanged.
        var isNowFavorite = await _trackFavoriteService.ToggleFavoriteAsync(Track.Id);
        _notifications.Show(isNowFavorite ? $"Added to favorites: {Track.Title}" : $"Removed from favorites: {Track.Title}", NotificationType.Success);
    }

    public async Task SetRatingAsync(int? rating)
    {
        if (Track is null) return;
        await _trackRatingService.SetRatingAsync(Track.Id, rating);
        // Ratings run in half-star steps: 7 shows "3.5 stars" and 8 shows "4 stars".
        var display = rating is null ? "unrated" : $"{rating.Value / 2.0:0.#} stars";
        _notifications.Show($"Rated {Track.Title}: {display}", NotificationType.Success);
    }

    private void OnTrackFavoriteChanged(object? sender, TrackFavoriteChangedEventArgs e)
    {
        if (e.TrackId != _trackId) return;
        // Events may be raised off the UI thread, so bound properties are only set through the
        // hook.
        InvokeOnUiThread(() =>
        {
            IsFavorite = e.IsFavorite;
            if (Track is not null) Track.IsFavorite = e.IsFavorite;
        });
    }

    private void OnTrackRatingChanged(object? sender, TrackRatingChangedEventArgs e)
    {
        if (e.TrackId != _trackId) return;
        InvokeOnUiThread(() =>
        {
            UserRating = e.Rating;
            if (Track is not null) Track.UserRating = e.Rating;
        });
    }

    private static string FormatMs(int? ms)
    {
        // Null or zero shows a dash. 3,725,000 ms gives "1:02:05"; 185,000 ms gives "3:05".
        if (ms is null or 0) return "—";
        var ts = TimeSpan.FromMilliseconds(ms.Value);
        return ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{ts.Minutes}:{ts.Seconds:D2}";
    }

    private void OnWritesEnabledChanged(bool _)
    {
        InvokeOnUiThread(() => OnPropertyChanged(nameof(WritesEnabled)));
    }

    [RelayCommand]
    public void EnterEditMode()
    {
        // Editing is offered only in local mode; the fields are copied from the loaded track each
        // time.
        if (!IsLocalMode || Track is null) return;
        EditTitle = Track.Title ?? "";
        EditArtist = Track.Artist ?? "";
        EditAlbum = Track.Album ?? "";
        EditAlbumArtist = Track.AlbumArtist ?? "";
        EditYear = Track.Year?.ToString() ?? "";
        EditTrackNumber = Track.TrackNumber?.ToString() ?? "";
        EditDiscNumber = Track.DiscNumber?.ToString() ?? "";
        EditBpm = Track.Bpm?.ToString() ?? "";
        // Genre names are joined with ", " and empty names are dropped.
        EditGenres = Track.Genres is { Count: > 0 } g
            ? string.Join(", ", g.Select(x => x.Genre).Where(n => !string.IsNullOrEmpty(n)))
            : "";
        EditUserNotes = Track.UserNotes ?? "";
        WriteToFile = true;
        IsEditing = true;
    }

    [RelayCommand]
    public void CancelEdit()
    {
        // The edit fields keep their text, but the next EnterEditMode overwrites them.
        IsEditing = false;
    }

    [RelayCommand]
    public async Task SaveEditsAsync()
    {
        if (!IsLocalMode || Track is null) return;

        IsSaving = true;
        try
        {
            // Text fields that match the track's value are sent as null, meaning unchanged; Genres
            // is always sent as typed.
            var dto = new TrackEditDto
            {
                Title = EditTitle != (Track.Title ?? "") ? EditTitle : null,
                Artist = EditArtist != (Track.Artist ?? "") ? EditArtist : null,
                Album = EditAlbum != (Track.Album ?? "") ? EditAlbum : null,
                AlbumArtist = EditAlbumArtist != (Track.AlbumArtist ?? "") ? EditAlbumArtist : null,
                Year = ParseEditInt(EditYear, Track.Year),
                TrackNumber = ParseEditInt(EditTrackNumber, Track.TrackNumber),
                DiscNumber = ParseEditInt(EditDiscNumber, Track.DiscNumber),
                Bpm = ParseEditInt(EditBpm, Track.Bpm),
                Genres = EditGenres,
                UserNotes = EditUserNotes != (Track.UserNotes ?? "") ? EditUserNotes : null,
            };

            var result = await _trackEditService.UpdateTrackAsync(Track.Id, dto, WriteToFile);

            if (result.Success)
            {
                _notifications.Show("Metadata saved", NotificationType.Success);
                IsEditing = false;
                // Reloading refreshes Track, so the next edit compares against the saved values.
                await LoadAsync();
            }
            else
            {
                _notifications.Show(
                    $"Save failed: {result.ErrorMessage}",
                    NotificationType.Error,
                    durationMs: 4000);
            }
        }
        catch (Exception ex)
        {
            // A thrown exception is reported just like a failed result.
            _notifications.Show($"Save failed: {ex.Message}", NotificationType.Error, durationMs: 4000);
        }
        finally
        {
            // Runs on every path, so the saving state cannot stay stuck.
            IsSaving = false;
        }
    }

    private static int? ParseEditInt(string text, int? currentValue)
    {
        // With a current Year of 1999, blank text gives int.MinValue, "1999" gives null, "2001"
        // gives 2001, and "abc" gives null, so text that cannot be parsed is ignored.
        if (string.IsNullOrWhiteSpace(text))
            return currentValue.HasValue ? int.MinValue : null; // sentinel: "explicitly cleared"
        if (int.TryParse(text, out var v))
            return v != currentValue ? v : null; // null = unchanged
        return null;
    }

    private static string FormatBytes(long? bytes)
    {
        // Null or zero shows a dash. 5,242,880 bytes gives "5.0 MB"; 500 bytes gives "0 KB".
        if (bytes is null or 0) return "—";
        var b = (double)bytes.Value;
        return b switch
        {
            >= 1_073_741_824 => $"{b / 1_073_741_824:F1} GB",
            >= 1_048_576 => $"{b / 1_048_576:F1} MB",
            _ => $"{b / 1024:F0} KB"
        };
    }

    /// <summary>
    /// Without this, the services' events keep this page alive after it closes.
    /// </summary>
    public void Dispose()
    {
        _trackFavoriteService.FavoriteChanged -= OnTrackFavoriteChanged;
        _trackRatingService.RatingChanged -= OnTrackRatingChanged;
        if (_remoteWriteGate is not null)
            _remoteWriteGate.WritesEnabledChanged -= OnWritesEnabledChanged;
    }

    /// <summary>Plays the track through the front end's playback view model.</summary>
    protected abstract Task PlayTrackAsync(Track track);

    /// <summary>Runs the action on the front end's UI thread without waiting for it.</summary>
    protected abstract void InvokeOnUiThread(Action action);
}
