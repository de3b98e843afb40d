/*
 * Loads one album's details for display and exposes them as bindable state. LoadAsync fetches the
 * album by title and artist, fills the genre, mood and similar-artist collections, formats the
 * total duration and picks artwork, then requests an AI summary once loading has finished. The
 * play, play-next and queue commands on similar-artist recommendations return early unless
 * WritesEnabled is true, and so does add-to-playlist. WritesEnabled is fixed true in local mode
 * and otherwise follows a remote write gate. Playlist selection and artist navigation are passed
 * to event subscribers. Optional services are null-checked where used, so a missing service
 * silently disables the feature that needs it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Services.LocalArtwork;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class AlbumDetailsViewModel : ObservableObject
{
    private readonly ILibraryBrowseService _browseService;
    private readonly ILocalArtworkResolver _artworkResolver;
    private readonly IAiLibrarySummaryService? _summaryService;
    private readonly IQueueService? _queueService;
    private readonly PlaybackControlsViewModel? _playback;
    private readonly IPlaylistService? _playlistService;
    private readonly INotificationService? _notifications;
    private readonly IArtworkCacheService? _artworkCache;
    private readonly string _albumTitle;
    private readonly string _artistName;

    /// <summary>
    /// Starts true so bindings show the loading state before LoadAsync runs. IsNotLoading is
    /// re-raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotLoading))]
    private bool isLoading = true;
    public bool IsNotLoading => !IsLoading;
    /// <summary>
    /// Starts as a shared empty DTO, so bindings to its tracks and tags see empty collections
    /// before the first load.
    /// </summary>
    [ObservableProperty] private AlbumDetailsDto details = _emptyAlbum;
    [ObservableProperty] private string? artworkPath;
    [ObservableProperty] private string totalDurationFormatted = string.Empty;
    [ObservableProperty] private bool hasSimilarArtists;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiSummaryContent))]
    private string? aiSummary;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiSummaryContent))]
    private string? aiSummaryStatus;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiSummaryAudit))]
    private string? aiSummaryAuditText;
    [ObservableProperty] private bool isAiSummaryLoading;
    /// <summary>
    /// True while either a summary or a status message is set, so the summary area is shown during
    /// loading as well as after success.
    /// </summary>
    public bool HasAiSummaryContent => !string.IsNullOrWhiteSpace(AiSummary)
        || !string.IsNullOrWhiteSpace(AiSummaryStatus);
    public bool HasAiSummaryAudit => !string.IsNullOrWhiteSpace(AiSummaryAuditText);
    /// <summary>
    /// Plain property without generated notification; LoadAsync raises PropertyChanged for it by
    /// hand after the fetch.
    /// </summary>
    public IReadOnlyList<Playlist> Playlists { get; private set; } = Array.Empty<Playlist>();
    public ObservableCollection<TagCount> Genres { get; } = new();
    public ObservableCollection<TagCount> Moods { get; } = new();
    public ObservableCollection<SimilarArtistRecommendation> SimilarArtists { get; } = new();

    /// <summary>Whether this VM is wired to local services (true) or remote (false).</summary>
    public bool IsLocalMode { get; }

    /// <summary>
    /// Whether write actions (play/queue/add-to-playlist/edit) are available. In remote mode this
    /// depends on the server-configured <see cref="IRemoteWriteGate"/> flag (live-refreshable); in
    /// local mode it is always <see langword="true"/>.
    /// </summary>
    public bool WritesEnabled { get; private set; }

    public AlbumDetailsViewModel(
        ILibraryBrowseService browseService,
        ILocalArtworkResolver artworkResolver,
        string albumTitle, string artistName,
        IAiLibrarySummaryService? summaryService = null,
        IQueueService? queueService = null,
        PlaybackControlsViewModel? playback = null,
        IPlaylistService? playlistService = null,
        INotificationService? notifications = null,
        IArtworkCacheService? artworkCache = null,
        bool isLocalMode = true,
        IRemoteWriteGate? writeGate = null)
    {
        _browseService      = browseService;
        _artworkResolver    = artworkResolver;
        _summaryService     = summaryService;
        _queueService       = queueService;
        _playback           = playback;
        _playlistService    = playlistService;
        _notifications      = notifications;
        _artworkCache       = artworkCache;
        _albumTitle         = albumTitle;
        _artistName         = artistName;
        IsLocalMode         = isLocalMode;
        // Local mode: always writable. Remote mode: follow the server-configured write gate,
        // re-raising PropertyChanged only on an actual flip.
        WritesEnabled       = isLocalMode || (writeGate?.WritesEnabled ?? false);
        if (writeGate is not null)
        {
            // WritesEnabled has no generated notification, so the handler sets it and raises
            // PropertyChanged itself.
            writeGate.WritesEnabledChanged += enabled =>
            {
                WritesEnabled = enabled;
                OnPropertyChanged(nameof(WritesEnabled));
            };
        }
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // AI fields are cleared first so a reload never shows the previous album's summary or
        // audit line.
        IsLoading = true;
        AiSummary = null;
        AiSummaryStatus = null;
        AiSummaryAuditText = null;
        IsAiSummaryLoading = false;
        try
        {
            var result = await _browseService.GetAlbumDetailsAsync(_albumTitle, _artistName, ct);
            // A null result leaves Details unchanged. Returning inside try still runs the finally
            // block, but it exits the method, so no AI summary is requested.
            if (result is null) return;
            Details = result;

            if (_playlistService is not null)
                Playlists = await _playlistService.GetAllPlaylistsAsync(ct);

            // Each collection is cleared before refilling, so calling LoadAsync again does not
            // duplicate entries.
            Genres.Clear();
            foreach (var g in Details.TopGenres) Genres.Add(g);
            Moods.Clear();
            foreach (var m in Details.TopMoods)  Moods.Add(m);
            SimilarArtists.Clear();
            foreach (var a in Details.SimilarArtists) SimilarArtists.Add(a);
            HasSimilarArtists = SimilarArtists.Count > 0;

            // Tracks without a duration count as zero. For example, 3,725,000 ms is 1 h 2 min 5 s
            // and shows as "1h 2m", while 754,000 ms shows as "12m 34s".
            var total = TimeSpan.FromMilliseconds(Details.Tracks.Sum(t => t.DurationMs ?? 0));
            TotalDurationFormatted = total.TotalHours >= 1
                ? $"{(int)total.TotalHours}h {total.Minutes}m"
                : $"{total.Minutes}m {total.Seconds}s";

            // Resolve a local artwork path off the UI thread. Local file-system work — in remote
            // mode there are no local track files, so skip it and keep the server's artwork URL.
            var sampleTrack = Details.Tracks.FirstOrDefault();
            // Only the first track's file stands in for the whole album's folder. An album with no
            // tracks gets no local artwork.
            var samplePath = IsLocalMode ? sampleTrack?.FilePath : null;
            // The token passed to Task.Run only prevents the work from starting. It does not stop
            // a resolver call already running.
            string? resolved = samplePath is not null
                ? await Task.Run(() => Path.GetDirectoryName(samplePath) is { } dir
                      ? _artworkResolver.ResolveAlbumArtFromFolder(dir)
                      : null, ct)
                : null;

            // Fall back to any cached embedded artwork
            resolved ??= samplePath is not null && sampleTrack is not null && _artworkCache is not null
                ? await _artworkCache.GetOrExtractEmbeddedArtPathAsync(sampleTrack.Id, samplePath)
                : null;

            // Priority is folder art, then embedded art, then the server's ArtworkUrl, which may
            // itself be null.
            ArtworkPath = resolved ?? Details.ArtworkUrl;
            OnPropertyChanged(nameof(Playlists));
        }
        finally
        {
            // Runs on success, on a null result and on an exception. If an exception occurred, it
            // then propagates and the summary step below is skipped.
            IsLoading = false;
        }

        // Runs after IsLoading is cleared, so the album details appear without waiting for summary
        // generation.
        if (Details is not null && _summaryService is not null)
            await LoadAiSummaryAsync(Details, forceRegenerate: false, ct);
    }

    /// <summary>
    /// Shows a status line while generating. Only a Generated result fills the summary and audit
    /// text. Any other status, and any exception including cancellation, clears all three fields
    /// and hides the summary area.
    /// </summary>
    private async Task LoadAiSummaryAsync(
        AlbumDetailsDto albumDetails,
        bool forceRegenerate,
        CancellationToken cancellationToken)
    {
        if (_summaryService is null)
            return;

        IsAiSummaryLoading = true;
        AiSummaryStatus = forceRegenerate
            ? "Regenerating AI-assisted summary…"
            : "Loading AI-assisted summary…";

        try
        {
            var result = await _summaryService.GenerateAlbumSummaryAsync(
                albumDetails,
                forceRegenerate,
                cancellationToken);

            // Returning here skips the clearing block at the end of the method; the finally block
            // still resets the loading flag.
            if (result.Status == AiLibrarySummaryStatus.Generated)
            {
                AiSummary = result.Summary;
                AiSummaryStatus = null;
                AiSummaryAuditText = BuildAiSummaryAuditText(result);
                return;
            }
        }
        catch
        {
        }
        finally
        {
            IsAiSummaryLoading = false;
        }

        AiSummary = null;
        AiSummaryStatus = null;
        AiSummaryAuditText = null;
    }

    [RelayCommand]
    public async Task RegenerateAiSummaryAsync()
    {
        // Ignores the request while a summary is already loading, which prevents overlapping
        // regenerations. It passes no token, so the regeneration cannot be cancelled.
        if (IsAiSummaryLoading || Details is null || _summaryService is null)
            return;

        await LoadAiSummaryAsync(Details, forceRegenerate: true, CancellationToken.None);
    }

    [RelayCommand]
    public async Task PlaySampleTrackAsync(SimilarArtistRecommendation rec)
    {
        // Each write command checks WritesEnabled first, then checks that the services it needs
        // are present.
        if (!WritesEnabled) return; // read-only remote: write denied
        if (_browseService is null || _playback is null) return;
        // The recommendation carries only a track id, so the full track is fetched before being
        // wrapped for playback. If no track is found, nothing plays.
        var track = await _browseService.GetTrackWithFullDetailsAsync(rec.SampleTrackId);
        if (track is null) return;
        await _playback.PlayTrackAsync(new TrackViewModel(track));
    }

    [RelayCommand]
    public async Task PlayNextSampleTrackAsync(SimilarArtistRecommendation rec)
    {
        if (!WritesEnabled) return; // read-only remote: write denied
        if (_queueService is null || _notifications is null) return;
        // The notification is shown only after the insert completes. If the insert throws, the
        // exception leaves the command and no message appears.
        await _queueService.InsertNextAsync(rec.SampleTrackId);
        _notifications.Show($"Playing next: {rec.SampleTrackTitle}", NotificationType.Success, 2000);
    }

    [RelayCommand]
    public async Task QueueSampleTrackAsync(SimilarArtistRecommendation rec)
    {
        if (!WritesEnabled) return; // read-only remote: write denied
        if (_queueService is null || _notifications is null) return;
        await _queueService.AddTrackAsync(rec.SampleTrackId);
        _notifications.Show($"Added to queue: {rec.SampleTrackTitle}", NotificationType.Success, 2000);
    }

    /// <summary>
    /// Raised with the whole recommendation. Choosing a playlist and adding the track are left to
    /// subscribers.
    /// </summary>
    public event Action<SimilarArtistRecommendation>? AddSampleTrackToPlaylistRequested;

    [RelayCommand]
    public void AddSampleTrackToPlaylist(SimilarArtistRecommendation rec)
    {
        if (!WritesEnabled) return; // read-only remote: write denied
        AddSampleTrackToPlaylistRequested?.Invoke(rec);
    }

    /// <summary>
    /// Subscribers receive only the recommended artist's name.
    /// </summary>
    public event Action<string>? ViewRecommendedArtistDetailsRequested;

    [RelayCommand]
    public void ViewRecommendedArtistDetails(SimilarArtistRecommendation rec)
        => ViewRecommendedArtistDetailsRequested?.Invoke(rec.ArtistName);

    /// <summary>
    /// Placeholder with empty strings, null optional fields and empty arrays, so the collection
    /// loops and duration sum in LoadAsync work on it unchanged.
    /// </summary>
    private static readonly AlbumDetailsDto _emptyAlbum = new(
        string.Empty, string.Empty, null, null,
        Array.Empty<Track>(),
        Array.Empty<TagCount>(), Array.Empty<TagCount>(),
        null, null, null, null,
        Array.Empty<SimilarArtistRecommendation>());

    /// <summary>
    /// Known provider ids map to display names, and any other non-empty id is shown as given. A
    /// null or empty id falls through to "AI provider".
    /// </summary>
    private static string BuildAiSummaryAuditText(AiLibrarySummaryResult result)
    {
        var providerName = result.ProviderName switch
        {
            "ollama" => "Ollama",
            "anthropic" => "Anthropic",
            "anthropic-cli" => "Anthropic CLI",
            "copilot-cli" => "GitHub Copilot CLI",
            { Length: > 0 } provider => provider,
            _ => "AI provider",
        };

        // Both timestamps appear only when the update is later than generation. Otherwise
        // UpdatedAt alone is shown as the generation time, and with no UpdatedAt no time is shown.
        // Times use the local zone and the current culture's short "g" format.
        if (result.GeneratedAt is { } generatedAt &&
            result.UpdatedAt is { } updatedAt &&
            updatedAt > generatedAt)
        {
            return $"Generated via {providerName} on {generatedAt.ToLocalTime():g}; refreshed {updatedAt.ToLocalTime():g}.";
        }

        if (result.UpdatedAt is { } singleUpdatedAt)
            return $"Generated via {providerName} on {singleUpdatedAt.ToLocalTime():g}.";

        return $"Generated via {providerName}.";
    }
}
