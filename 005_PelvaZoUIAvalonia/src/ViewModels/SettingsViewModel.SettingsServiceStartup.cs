/*
 * Startup loading and cache clearing for the settings screen. After the base initialization, eight
 * settings groups load concurrently, and the Spotify connection status loads once they have all
 * finished. An exception from these loaders is caught, and startup continues without rethrowing.
 * Clearing the cache resets the secondary caches, queues album cold-start jobs, and retries while
 * the enrichment worker reports busy.
 */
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

    protected override async Task OnInitializedCoreAsync()
    {
        // This sits outside the try blocks, so an exception from the base initialization
        // propagates out of this method and none of the loaders below start.
        await base.OnInitializedCoreAsync();
        try
        {
            try
            {
                // Task.WhenAll waits for all eight loaders even when one fails and then throws.
                // Whenever any of them throws, the Spotify status load below is skipped.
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
            IsInitializing = false;
            _ = ex;
        }
    }

    private async Task LoadBackupScheduleSettingAsync()
    {
        var day = await SettingsService.GetAutomatedDatabaseBackupDayOfMonthAsync();
        // A stored day that is missing or outside 1 to 31 falls back to 1: null gives 1, 0 gives
        // 1, and 15 stays 15.
        AutomatedDatabaseBackupDayOfMonth = day is >= 1 and <= 31 ? day.Value : 1;

        // A missing last-run value shows as "Never". Otherwise the text is parsed with the
        // invariant culture, and text that does not parse makes this loader throw.
        var lastRun = await SettingsService.GetAutomatedDatabaseBackupLastRunUtcAsync();
        AutomatedDatabaseBackupLastRun = lastRun == null
            ? "Never"
            : $"{DateTimeOffset.Parse(lastRun, System.Globalization.CultureInfo.InvariantCulture):yyyy-MM-dd HH:mm}";
    }

    [RelayCommand]
    private async Task ClearCacheAsync()
    {
        try
        {
            // Up to three attempts. A busy worker on attempt 1 or 2 is logged with the next
            // attempt number (2/3, then 3/3) and waited out for 5 seconds, so the third try comes
            // after at most 10 seconds of waiting. On attempt 3 the filter no longer matches, and
            // the exception reaches the outer warning handler.
            const int maxRetries = 3;
            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    await databaseInitializationService.ResetSecondaryCachesAsync();
                    await databaseInitializationService.EnqueueAlbumColdStartJobsAsync();
                    break;
                }
                catch (PelvaZo.Domain.Exceptions.EnrichmentBusyException) when (attempt < maxRetries)
                {
                    Logger.LogWarning("Clear cache blocked by enrichment worker; retrying ({Attempt}/{MaxRetries})...", attempt + 1, maxRetries);
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }

            // Reached only through the break, since a third busy failure or any other exception
            // jumps to the handlers below.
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
