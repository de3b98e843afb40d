/*
 * Backs an album detail view and its commands for tracks by similar artists. LoadAsync fetches the
 * album and all playlists, then works out the total running time and an artwork source. Artwork
 * comes from the folder of the first track, then from embedded art, and last from the album's URL.
 * It then asks for an AI summary if a summary service was supplied. The play, queue and playlist
 * commands do nothing unless WritesEnabled is true. WritesEnabled starts true in local mode and
 * otherwise follows the remote write gate. IsAiSummaryLoading is shared by the initial load and
 * regeneration.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.UI.Views;

namespace PelvaZo.UI.ViewModels;

public partial class AlbumDetailsViewModel : ObservableObject
{
    private readonly ILibraryBrowseService _browseService;
    private readonly IAiLibrarySummaryService? _summaryService;
    private readonly IQueueService _queueService;
    private readonly PlaybackControlsViewModel _playback;
    private readonly IPlaylistService _playlistService;
    private readonly IDuplicateTrackDetectionService _duplicateDetector;
    private readonly INotificationService _notifications;
    private readonly ILocalArtworkResolver _resolver;
    private readonly IArtworkCacheService _artworkCache;
    /// <summary>
    /// Optional; it is only read here to seed WritesEnabled and is handed on unchanged to the
    /// artist details view model.
    /// </summary>
    private readonly IRemoteWriteGate? _writeGate;
    private readonly string _albumTitle;
    private readonly string _artistName;

    [ObservableProperty]
    private AlbumDetailsDto? details;

    [ObservableProperty]
    private bool isLoading = true;

    [ObservableProperty]
    private string? artworkPath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiSummaryContent))]
    private string? aiSummary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiSummaryContent))]
    private string? aiSummaryStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiSummaryAudit))]
    private string? aiSummaryAuditText;

    [ObservableProperty]
    private bool isAiSummaryLoading;

    /// <summary>
    /// False while Details is null, because a lifted comparison with null yields false. Nothing
    /// ties it to Details, so LoadAsync raises its change notice by hand.
    /// </summary>
    public bool HasSimilarArtists => Details?.SimilarArtists.Count > 0;
    public bool HasAiSummaryContent => !string.IsNullOrWhiteSpace(AiSummary) || !string.IsNullOrWhiteSpace(AiSummaryStatus);
    public bool HasAiSummaryAudit => !string.IsNullOrWhiteSpace(AiSummaryAuditText);

    /// <summary>
    /// Shows a dash until LoadAsync has loaded details.
    /// </summary>
    public string TotalDurationFormatted { get; private set; } = "—";
    public IReadOnlyList<Playlist> Playlists { get; private set; } = Array.Empty<Playlist>();

    public bool IsLocalMode { get; }

    /// <summary>Remote-gated only when isLocalMode == false and the client says writes are off.</summary>
    public bool WritesEnabled { get; private set; }

    public AlbumDetailsViewModel(
        string albumTitle,
        string artistName,
        ILibraryBrowseService browseService,
        IAiLibrarySummaryService? summaryService,
        IQueueService queueService,
        PlaybackControlsViewModel playback,
        IPlaylistService playlistService,
        IDuplicateTrackDetectionService duplicateDetector,
        INotificationService notifications,
        ILocalArtworkResolver resolver,
        IArtworkCacheService artworkCache,
        bool isLocalMode = true,
        IRemoteWriteGate? writeGate = null)
    {
        _albumTitle = albumTitle;
        _artistName = artistName;
        _browseService = browseService;
        _summaryService = summaryService;
        _queueService = queueService;
        _playback = playback;
        _playlistService = playlistService;
        _duplicateDetector = duplicateDetector;
        _notifications = notifications;
        _resolver = resolver;
        _artworkCache = artworkCache;
        _writeGate = writeGate;
        IsLocalMode = isLocalMode;
        // In local mode writes are always on at construction. In remote mode they follow the gate,
        // and they are off when no gate was given.
        WritesEnabled = isLocalMode || (writeGate?.WritesEnabled ?? false);
        if (writeGate is not null)
        {
            // The handler copies the gate's value directly, whatever IsLocalMode is. It raises
            // PropertyChanged itself because WritesEnabled is a plain auto-property.
            writeGate.WritesEnabledChanged += enabled =>
            {
                WritesEnabled = enabled;
                OnPropertyChanged(nameof(WritesEnabled));
            };
        }
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Summary state is cleared before the awaits, so a reload never shows text left over from
        // an earlier load while new data arrives.
        IsLoading = true;
        AiSummary = null;
        AiSummaryStatus = null;
        AiSummaryAuditText = null;
        IsAiSummaryLoading = false;
        Details = await _browseService.GetAlbumDetailsAsync(_albumTitle, _artistName, cancellationToken);
        Playlists = await _playlistService.GetAllPlaylistsAsync(cancellationToken);

        if (Details is not null)
        {
            // A track with no duration counts as zero. For example, 3,725,000 ms gives "1h 2m" and
            // drops the seconds, while 245,000 ms gives "4m 5s".
            var totalMs = Details.Tracks.Sum(t => t.DurationMs ?? 0);
            var ts = TimeSpan.FromMilliseconds(totalMs);
            TotalDurationFormatted = ts.TotalHours >= 1
                ? $"{(int)ts.TotalHours}h {ts.Minutes}m"
                : $"{ts.Minutes}m {ts.Seconds}s";

            var sampleTrack = Details.Tracks.FirstOrDefault();
            // Only the first track's file is used, and only in local mode. Remote albums skip
            // straight to ArtworkUrl.
            var samplePath = IsLocalMode ? sampleTrack?.FilePath : null;
            // The folder lookup runs on the thread pool, so a disk scan does not block the
            // caller's thread. This step gets no cancellation token.
            var artworkReadPath = samplePath is null
                ? null
                : await Task.Run(() =>
                {
                    var folder = Path.GetDirectoryName(samplePath);
                    return folder is not null ? _resolver.ResolveAlbumArtFromFolder(folder) : null;
                });
            // The fallback keys the cache on the track's Id and reads from that track's file.
            if (artworkReadPath is null && samplePath is not null && sampleTrack is not null)
            {
                artworkReadPath = await _artworkCache.GetOrExtractEmbeddedArtPathAsync(sampleTrack.Id, samplePath);
            }

            // The value can be a local file path or the album's remote URL, depending on which
            // step found art.
            ArtworkPath = artworkReadPath ?? Details.ArtworkUrl;
        }

        // Loading ends before the summary request, so the page shows while the summary is still
        // pending.
        IsLoading = false;
        // These three properties have no generated notifications, so the view is told about them
        // here after they change.
        OnPropertyChanged(nameof(HasSimilarArtists));
        OnPropertyChanged(nameof(TotalDurationFormatted));
        OnPropertyChanged(nameof(Playlists));

        if (Details is not null && _summaryService is not null)
        {
            await LoadAiSummaryAsync(Details, forceRegenerate: false, cancellationToken);
        }
    }

    /// <summary>
    /// Both callers check that _summaryService is non-null before calling. Any status other than
    /// Generated, and any exception including cancellation, clears all three fields.
    /// HasAiSummaryContent then turns false and the section hides instead of showing an error.
    /// </summary>
    private async Task LoadAiSummaryAsync(AlbumDetailsDto albumDetails, bool forceRegenerate, CancellationToken cancellationToken)
    {
        IsAiSummaryLoading = true;
        // Setting a status string makes HasAiSummaryContent true while the request runs.
        AiSummaryStatus = forceRegenerate
            ? "Regenerating AI-assisted summary…"
            : "Loading AI-assisted summary…";

        try
        {
            var result = await _summaryService!.GenerateAlbumSummaryAsync(albumDetails, forceRegenerate, cancellationToken);
            if (result.Status == AiLibrarySummaryStatus.Generated)
            {
                AiSummary = result.Summary;
                AiSummaryStatus = null;
                AiSummaryAuditText = BuildAiSummaryAuditText(result);
            }
            else
            {
                AiSummary = null;
                AiSummaryStatus = null;
                AiSummaryAuditText = null;
            }
        }
        catch
        {
            AiSummary = null;
            AiSummaryStatus = null;
            AiSummaryAuditText = null;
        }
        finally
        {
            IsAiSummaryLoading = false;
        }
    }

    [RelayCommand]
    public async Task RegenerateAiSummaryAsync()
    {
        // Regeneration is allowed only in local mode. It is ignored while a summary request is
        // already running, which stops overlapping requests from this command. It runs without a
        // cancellation token.
        if (!IsLocalMode || IsAiSummaryLoading || Details is null || _summaryService is null)
        {
            return;
        }

        await LoadAiSummaryAsync(Details, forceRegenerate: true, CancellationToken.None);
    }

    [RelayCommand]
    public async Task PlaySampleTrackAsync(SimilarArtistRecommendation rec)
    {
        if (!WritesEnabled) return;

        var track = await _browseService.GetTrackWithFullDetailsAsync(rec.SampleTrackId);
        // A track that can no longer be found is ignored without any notice.
        if (track is null) return;
        await _playback.PlayTrackAsync(new TrackViewModel(track), null, -1);
    }

    [RelayCommand]
    public async Task PlayNextSampleTrackAsync(SimilarArtistRecommendation rec)
    {
        if (!WritesEnabled) return;

        await _queueService.InsertNextAsync(rec.SampleTrackId);
        // The toast is shown only after the insert returns. If the insert throws, the user sees
        // nothing.
        _notifications.Show($"Playing next: {rec.SampleTrackTitle}", NotificationType.Success, durationMs: 2000);
    }

    [RelayCommand]
    public async Task QueueSampleTrackAsync(SimilarArtistRecommendation rec)
    {
        if (!WritesEnabled) return;

        await _queueService.AddTrackAsync(rec.SampleTrackId);
        _notifications.Show($"Added to queue: {rec.SampleTrackTitle}", NotificationType.Success, durationMs: 2000);
    }

    [RelayCommand]
    public async Task AddSampleTrackToPlaylistAsync(SimilarArtistRecommendation rec)
    {
        if (!WritesEnabled) return;

        // The playlist list is fetched again rather than reusing Playlists from LoadAsync, so
        // playlists created since loading are offered.
        var playlists = await _playlistService.GetAllPlaylistsAsync();
        var dlg = new AddToPlaylistDialog(playlists);
        // The dialog is owned by the active window, or else by the first MainWindow. If neither
        // exists it opens with no owner.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                 ?? Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        if (owner is not null) dlg.Owner = owner;

        if (dlg.ShowDialog() != true) return;

        int playlistId;
        string playlistName;
        // A new playlist name takes priority over a selected one. Adding to a newly created
        // playlist skips the duplicate check.
        if (dlg.NewPlaylistName is not null)
        {
            var newPl = await _playlistService.CreatePlaylistAsync(dlg.NewPlaylistName);
            playlistId = newPl.Id;
            playlistName = newPl.Name;
        }
        else if (dlg.SelectedPlaylist is { } existing)
        {
            playlistId = existing.Id;
            playlistName = existing.Name;

            var dupResult = await _duplicateDetector.CheckAsync(playlistId, rec.SampleTrackId);
            // A definite duplicate is skipped and the reason is shown as a Success notice. A
            // probable one asks the user first. Any other confidence adds the track directly.
            if (dupResult.Confidence == Domain.Enums.DuplicateConfidence.Definite)
            {
                _notifications.Show($"Skipped — {dupResult.Reason}", NotificationType.Success, durationMs: 3000);
                return;
            }
            if (dupResult.Confidence == Domain.Enums.DuplicateConfidence.Probable)
            {
                var answer = System.Windows.MessageBox.Show(
                    $"{dupResult.Reason}.\n\nAdd it anyway?",
                    "Possible Duplicate", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                if (answer != System.Windows.MessageBoxResult.Yes) return;
            }
        }
        else return;

        // Reached only from the two branches above. A dialog that returns neither a name nor a
        // selection ends the method without changes.
        await _playlistService.AddTrackAsync(playlistId, rec.SampleTrackId);
        _notifications.Show($"Added to \"{playlistName}\"", NotificationType.Success, durationMs: 2000);
    }

    [RelayCommand]
    public void ViewRecommendedArtistDetails(SimilarArtistRecommendation rec)
    {
        // The child view model gets the same services, mode and gate, so its commands follow the
        // same write rules. Opening it is not gated by WritesEnabled.
        var dialog = new ArtistDetailsDialog(new ArtistDetailsViewModel(
            rec.ArtistName, _browseService, _summaryService, _queueService,
            _playback, _playlistService, _duplicateDetector, _notifications,
            _resolver, _artworkCache, IsLocalMode, _writeGate));
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                 ?? Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        if (owner is not null) dialog.Owner = owner;
        dialog.ShowDialog();
    }

    private static string BuildAiSummaryAuditText(AiLibrarySummaryResult result)
    {
        // The four known provider ids map to display names and any other non-empty id is shown as
        // it is. A null or empty id falls back to "AI provider".
        var providerLabel = result.ProviderName switch
        {
            "ollama" => "Ollama",
            "anthropic" => "Anthropic",
            "anthropic-cli" => "Anthropic CLI",
            "copilot-cli" => "GitHub Copilot CLI",
            { Length: > 0 } providerName => providerName,
            _ => "AI provider",
        };

        // Both times are shown only when the summary was updated after it was generated. If only
        // UpdatedAt is set, it is reported as the generation time. GeneratedAt alone shows no
        // date. The "g" format gives a short local date and time.
        if (result.GeneratedAt is not null && result.UpdatedAt is not null && result.UpdatedAt > result.GeneratedAt)
        {
            return $"Generated via {providerLabel} on {result.GeneratedAt.Value.ToLocalTime():g}; refreshed {result.UpdatedAt.Value.ToLocalTime():g}.";
        }

        if (result.UpdatedAt is not null)
        {
            return $"Generated via {providerLabel} on {result.UpdatedAt.Value.ToLocalTime():g}.";
        }

        return $"Generated via {providerLabel}.";
    }
}
