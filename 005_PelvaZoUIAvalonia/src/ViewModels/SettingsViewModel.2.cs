using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Entities;
using PelvaZo.Hosting;
using PelvaZo.Presentation;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services.ContentProtection;
using PelvaZo.Services.Enrichment;
using PelvaZo.Services.Scrobbling;
using PelvaZo.Services.Settings;
using PelvaZo.Services.Sources.Spotify;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class SettingsViewModel(
    DatabaseInitializationService databaseInitializationService,
    ISettingsService settingsService,
    PlaybackSettingsService playbackSettingsService,
    IWatchFolderService watchFolderService,
    LibraryService libraryService,
    ITagWriteService tagWriteService,
    ILibrarySnapshotService snapshotService,
    ILogger<SettingsViewModel> logger,
    ISpotifyApiService spotifyApiService,
    ILastFmScrobblingService lastFmScrobblingService,
    ITokenEncryptionService tokenEncryption)
    : SettingsViewModelBase(databaseInitializationService, settingsService, playbackSettingsService,
        watchFolderService, libraryService, tagWriteService, snapshotService, logger)
{
    private readonly ISpotifyApiService _spotifyApiService = spotifyApiService;
    private readonly ILastFmScrobblingService _lastFmScrobblingService = lastFmScrobblingService;
    private readonly ITokenEncryptionService _tokenEncryption = tokenEncryption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpotifyRedirectUri))]
    private int _spotifyOAuthPort = 29782;

    [ObservableProperty]
    private int _automatedDatabaseBackupDayOfMonth = 1;

    [ObservableProperty]
    private string _automatedDatabaseBackupLastRun = "Never";

    [ObservableProperty]
    private string _enrichmentRescanSchedule = "Off";

    [ObservableProperty]
    private string _enrichmentRescanTime = "02:00";

    [ObservableProperty]
    private string _enrichmentRescanLastRun = "Never";

    [ObservableProperty]
    private bool _miniPlayerAlwaysOnTop = true;

    [ObservableProperty]
    private bool _miniPlayerRememberPosition = true;

    [ObservableProperty]
    private bool _musicBrainzEnabled = true;

    [ObservableProperty]
    private bool _acousticBrainzEnabled = true;

    [ObservableProperty]
    private bool _lastFmEnabled = true;

    [ObservableProperty]
    private bool _geniusEnabled = true;

    [ObservableProperty]
    private bool _discogsEnabled = true;

    [ObservableProperty]
    private bool _acoustIdEnabled = true;

    [ObservableProperty]
    private bool _theAudioDbEnabled = true;

    [ObservableProperty]
    private string _lastFmKeyStatus = "Embedded key available";

    [ObservableProperty]
    private string _geniusKeyStatus = "No key configured";

    [ObservableProperty]
    private string _discogsKeyStatus = "Not configured";

    [ObservableProperty]
    private string _acoustIdKeyStatus = "Not configured";

    [ObservableProperty]
    private string _theAudioDbKeyStatus = "Not configured";

    [ObservableProperty]
    private string _lastFmTestResult = "";

    [ObservableProperty]
    private string _geniusTestResult = "";

    [ObservableProperty]
    private string _discogsTestResult = "";

    [ObservableProperty]
    private string _acoustIdTestResult = "";

    [ObservableProperty]
    private string _theAudioDbTestResult = "";

    [ObservableProperty]
    private string _spotifyClientIdStatus = "Not configured";

    [ObservableProperty]
    private string _spotifyConnectionStatus = "Not connected";

    [ObservableProperty]
    private bool _isSpotifyConnected;

    [ObservableProperty]
    private bool _isSpotifyConnecting;

    [ObservableProperty]
    private bool _enableLastFmScrobbling;

    [ObservableProperty]
    private string _lastFmScrobblingStatus = "Not connected";

    [ObservableProperty]
    private bool _isLastFmAuthenticated;

    [ObservableProperty]
    private bool _isLastFmAuthenticating;

    public string SpotifyRedirectUri => $"http://127.0.0.1:{_spotifyOAuthPort}/spotify-callback/";

    public ObservableCollection<MetadataSource> AvailableSources { get; } =
    [
        new() { Name = "MusicBrainz", Description = "Open music encyclopedia with comprehensive music metadata (artist, album, genre).", IsEnabled = true },
        new() { Name = "Last.fm", Description = "Track metadata, scrobbling stats, tags, and biography.", IsEnabled = true },
        new() { Name = "Spotify", Description = "Official Spotify catalog (track/album/artist id,genres, popularity).", IsEnabled = false },
        new() { Name = "Genius", Description = "Synced lyrics and full artist biographies via LRCLIB (free, no key required).", IsEnabled = true },
        new() { Name = "Discogs", Description = "Release metadata including labels, catalog numbers, and credits.", IsEnabled = true },
        new() { Name = "AcoustID", Description = "Acoustic fingerprinting for precise track matching.", IsEnabled = false },
        new() { Name = "TheAudioDB", Description = "Rich artwork, artist images, and album art from The AudioDB.", IsEnabled = true },
        new() { Name = "ACRCloud", Description = "Commercial acoustic recognition service (fee-based).", IsEnabled = false },
        new() { Name = "ACRStudio", Description = "Studio-grade acoustic fingerprinting service (fee-based).", IsEnabled = false },
        new() { Name = "AcousticBrainz", Description = "Crowdsourced open data on acoustic features and music classification.", IsEnabled = false },
        new() { Name = "Entigraph", Description = "Specialized music industry database with recording and track metadata.", IsEnabled = false },
        new() { Name = "Musixmatch", Description = "Largest library of licensed lyrics, time-synced for karaoke experiences.", IsEnabled = false }
    ];

    /// <summary>
    /// Runs when the generated IsSpotifyConnected setter actually changes the value. Disconnecting
    /// resets both status strings at once. Connecting only posts a reload to the UI thread and
    /// discards the task, so the statuses update later, and any fault in that load is not observed
    /// here.
    /// </summary>
    partial void OnIsSpotifyConnectedChanged(bool value)
    {
        if (!value)
        {
            SpotifyConnectionStatus = "Not connected";
            SpotifyClientIdStatus = "Not configured";
        }
        else
        {
            Dispatcher.UIThread.Post(() => _ = LoadSpotifyConnectionStatusAsync());
        }
    }

    protected override async Task OnInitializedCoreAsync()
    {
        await base.OnInitializedCoreAsync();
        try
        {
            try
            {
                // These loads run concurrently and each sets different properties. The Spotify
                // status is loaded only after all of them complete. If any load throws, the
                // Spotify load is skipped and the exception is swallowed by the inner catch.
                await Task.WhenAll(
                    LoadEnrichmentScheduleStatusAsync(),
                    LoadLibraryHealthStatusAsync(),
                    LoadTagWriteBackSettingsAsync(),
                    LoadBackupScheduleSettingAsync(),
                    LoadEnrichmentRescanSettingsAsync(),
                    LoadMiniPlayerWindowSettingsAsync(),
                    LoadMetadataSourceSettingsAsync(),
                    LoadLastFmScrobblingStatusAsync());
                await LoadSpotifyConnectionStatusAsync();
            }
            catch (Exception ex)
            {
                _ = ex;
            }
        }
        catch (Exception ex)
        {
            // Only an exception from the base initialization reaches this handler, because the
            // inner catch absorbs every load failure. IsInitializing is reset here, so a failed
            // base initialization does not leave the screen stuck initializing.
            IsInitializing = false;
            _ = ex;
        }
    }

    private async Task LoadBackupScheduleSettingAsync()
    {
        var day = await SettingsService.GetAutomatedDatabaseBackupDayOfMonthAsync();
        // An out-of-range stored day, for example 0 or 32, and a missing day both fall back to 1.
        // So the property always holds a value from 1 to 31.
        AutomatedDatabaseBackupDayOfMonth = day is >= 1 and <= 31 ? day.Value : 1;

        var lastRun = await SettingsService.GetAutomatedDatabaseBackupLastRunUtcAsync();
        // A null timestamp shows "Never". Otherwise the stored string is parsed with the invariant
        // culture and shown as yyyy-MM-dd HH:mm. For example, a stored 2024-03-05T14:07:00Z shows
        // as 2024-03-05 14:07. A string that cannot be parsed makes this throw, and the
        // initializer swallows the exception.
        AutomatedDatabaseBackupLastRun = lastRun == null
            ? "Never"
            : $"{DateTimeOffset.Parse(lastRun, System.Globalization.CultureInfo.InvariantCulture):yyyy-MM-dd HH:mm}";
    }

    [RelayCommand]
    private async Task ClearCacheAsync()
    {
        try
        {
            const int maxRetries = 3;
            // Up to three attempts are made, with a 5 second wait after each busy failure. The
            // exception filter lets the third EnrichmentBusyException escape to the outer handler,
            // so the longest wait before giving up is about 10 seconds.
            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // The secondary caches are reset before the album cold-start jobs are queued.
                    // If the queueing step is busy, the retry resets the caches again before
                    // queueing once more.
                    await databaseInitializationService.ResetSecondaryCachesAsync();
                    await databaseInitializationService.EnqueueAlbumColdStartJobsAsync();
                    break;
                }
                catch (PelvaZo.Domain.Exceptions.EnrichmentBusyException) when (attempt < maxRetries)
                {
                    // The attempt + 1 value is the number of the attempt about to start. For
                    // example, after the first failure it logs 2/3.
                    Logger.LogWarning("Clear cache blocked by enrichment worker; retrying ({Attempt}/{MaxRetries})...", attempt + 1, maxRetries);
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }

            // This runs only after the loop breaks on success. A final busy failure skips it and
            // lands in the catch below.
            Logger.LogInformation("Library cache cleared and album metadata enrichment re-scheduled.");
        }
        catch (PelvaZo.Domain.Exceptions.EnrichmentBusyException ex)
        {
            Logger.LogWarning(ex, "Clear cache failed: enrichment worker still busy after retries.");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to clear library cache");
        }
    }
}
