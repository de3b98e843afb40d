/*
 * Reads the saved settings into the view model's bindable properties. It opens one database
 * context and reads the first user-preferences row, the library folders, the metadata-source
 * toggles and the latest similarity-computation history entry. It also reads state from the
 * connectivity, token, credential and warmup services. When there is no preferences row or a
 * stored value is null, each property gets a built-in default, and some numeric and text fields
 * also replace out-of-range or blank values. After all values and awaited helper loads are in
 * place, it records them as the baseline snapshot.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Most awaited calls receive the caller's token, so a cancellation stops the load part-way and
    /// leaves the properties already assigned in place. Only a failure to read the remote token is
    /// caught here; any other exception ends the load before the snapshot is taken.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // The context is disposed by await using when the method returns or throws, so it stays
        // open across every awaited helper call below.
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        // Ordering by Id makes the chosen row fixed when several rows exist. If the table is
        // empty, prefs is null and every prefs?. expression below takes its default.
        var prefs = await ctx.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync(ct);

        // The folder paths are read in full before the bound collection is touched. Clearing first
        // stops a second load from doubling the list. Duplicate paths in the table are copied as
        // they are.
        var folders = await ctx.LibraryFolders.Select(f => f.FolderPath).ToListAsync(ct);
        LibraryFolders.Clear();
        foreach (var f in folders) LibraryFolders.Add(f);

        DatabasePath = GetDatabasePath();

        // The ?? operator replaces only null, so a stored false stays false even where the default
        // is true.
        AutoAcceptEnabled = prefs?.EnableMetadataAutoAccept ?? true;
        AutoEnrichOnScan = prefs?.AutoEnrichOnScan ?? true;
        WriteEnrichedMetadataToFiles = prefs?.WriteEnrichedMetadataToFiles ?? false;
        DownloadArtworkFromExternalSources = prefs?.DownloadArtworkFromExternalSources ?? false;
        SyncArtworkToMusicFolders = prefs?.SyncArtworkToMusicFolders ?? false;
        SyncArtworkToNfoFiles = prefs?.SyncArtworkToNfoFiles ?? false;
        // The loaded theme is kept in a local so that the same value can be written to
        // _originalTheme after the awaited loads further down.
        var theme = prefs?.Theme ?? "dark";
        SelectedTheme = theme;
        // This value comes from the connectivity service's current state, not from the preferences
        // row.
        ForcedOfflineMode = _connectivityService.IsOfflineModeForced;
        NotifyOnTrackChange = prefs?.NotifyOnTrackChange ?? true;
        NotifyOnScanComplete = prefs?.NotifyOnScanComplete ?? true;
        NotifyOnEnrichComplete = prefs?.NotifyOnEnrichComplete ?? true;
        NotifyOnError = prefs?.NotifyOnError ?? true;
        RemoteServerEnabled = prefs?.RemoteServerEnabled ?? false;
        // A null, empty or whitespace-only stored mode becomes "Loopback". When prefs is null,
        // prefs?. yields null, so this branch is taken and prefs is never dereferenced.
        RemoteServerBindMode = string.IsNullOrWhiteSpace(prefs?.RemoteServerBindMode)
            ? "Loopback"
            : prefs.RemoteServerBindMode;
        // Only ports from 1 to 65535 are kept. For example, a stored 0 or 70000 becomes 5734, and
        // a stored 8080 stays 8080.
        RemoteServerPort = prefs?.RemoteServerPort is > 0 and < 65536 ? prefs.RemoteServerPort : 5734;
        RemoteServerAdvertiseMdns = prefs?.RemoteServerAdvertiseMdns ?? true;
        // This depends on RemoteServerBindMode as resolved just above, so the order matters. A
        // blank stored TLS mode becomes "SelfSigned" when the bind mode is "Lan" in any letter
        // case, and "None" otherwise.
        RemoteServerTlsMode = string.IsNullOrWhiteSpace(prefs?.RemoteServerTlsMode)
            ? (string.Equals(RemoteServerBindMode, "Lan", StringComparison.OrdinalIgnoreCase) ? "SelfSigned" : "None")
            : prefs.RemoteServerTlsMode;
        RemoteServerUserCertPath = prefs?.RemoteServerUserCertPath ?? string.Empty;
        RemoteServerTrustForwardedHeaders = prefs?.RemoteServerTrustForwardedHeaders ?? false;
        RemoteServerForwardedHeadersKnownNetworks = prefs?.RemoteServerForwardedHeadersKnownNetworks ?? string.Empty;
        RemoteServerPublicEndpoint = prefs?.RemoteServerPublicEndpoint ?? string.Empty;
        // The loaded endpoint is kept apart from the editable property, so the property can change
        // later while this field still holds the stored value.
        _savedRemoteServerPublicEndpoint = RemoteServerPublicEndpoint;
        await RefreshCertificateFingerprintAsync(ct);
        // If the token store throws, the error is logged as a warning and the token is left empty,
        // so the rest of the settings still load.
        try
        {
            RemoteServerToken = await _remoteTokenStore.GetOrCreateAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read remote server token.");
            RemoteServerToken = string.Empty;
        }
        // This runs after every remote-server field and the token have their loaded values.
        UpdateRemoteServerStatus();
        await LoadDevicesAsync(ct);
        MinimizeToTray = prefs?.MinimizeToTray ?? false;
        CloseToTray = prefs?.CloseToTray ?? false;
        ShowVisualizer = prefs?.ShowVisualizer ?? false;
        ShowWaveform = prefs?.ShowWaveform ?? false;
        DefaultShuffle = prefs?.DefaultShuffle ?? false;
        // When there is no preferences row, ParseRepeatMode receives null.
        DefaultRepeatMode = (prefs?.DefaultRepeatMode).ParseRepeatMode();
        DefaultCrossfadeEnabled = prefs?.DefaultCrossfadeEnabled ?? false;
        // Both a null and a stored 0 become 2000 ms. For example, 0 gives 2000 and 500 stays 500.
        DefaultCrossfadeDurationMs = prefs?.DefaultCrossfadeDurationMs is null or 0
            ? 2000
            : (prefs?.DefaultCrossfadeDurationMs ?? 2000);
        DefaultTrackTransition = prefs?.DefaultTrackTransition ?? "Silent";
        ReplayGainMode = prefs?.ReplayGainMode ?? "off";
        SuppressDoubleClickResetPrompt = prefs?.SuppressDoubleClickResetPrompt ?? false;
        TrackActiveSongInQueue = prefs?.TrackActiveSongInQueue ?? true;
        TrackActiveSongInLibrary = prefs?.TrackActiveSongInLibrary ?? true;
        AlwaysRevealPlayingSongInLibrary = prefs?.AlwaysRevealPlayingSongInLibrary ?? false;
        EnableAiMetadataSuggestions = prefs?.EnableAiMetadataSuggestions ?? false;
        EnableSemanticSearch = prefs?.EnableSemanticSearch ?? false;
        AiMetadataSuggestMoods = prefs?.AiMetadataSuggestMoods ?? true;
        AiMetadataSuggestThemes = prefs?.AiMetadataSuggestThemes ?? true;
        AiMetadataSuggestInstruments = prefs?.AiMetadataSuggestInstruments ?? true;
        UseConfidenceAwareGeniusThemes = prefs?.UseConfidenceAwareGeniusThemes ?? true;
        UseTransientGeniusAnnotationsForThemes = prefs?.UseTransientGeniusAnnotationsForThemes ?? true;
        EnableAutomatedDatabaseBackups = prefs?.EnableAutomatedDatabaseBackups ?? false;
        AutomatedDatabaseBackupFolder = prefs?.AutomatedDatabaseBackupFolder ?? string.Empty;
        // A null, zero or negative rotation count becomes 7.
        AutomatedDatabaseBackupRotationCount = prefs?.AutomatedDatabaseBackupRotationCount is > 0
            ? prefs.AutomatedDatabaseBackupRotationCount
            : 7;
        AutomatedDatabaseBackupSchedule = prefs?.AutomatedDatabaseBackupSchedule ?? "weekly";
        AutomatedDatabaseBackupTime = prefs?.AutomatedDatabaseBackupTime ?? "02:00";
        // Unlike the day of month, the day of week is not range-checked; only null is replaced
        // with 0.
        AutomatedDatabaseBackupDayOfWeek = prefs?.AutomatedDatabaseBackupDayOfWeek ?? 0;
        // Only days 1 to 28 are kept. For example, a stored 31 or 0 becomes 1.
        AutomatedDatabaseBackupDayOfMonth = prefs?.AutomatedDatabaseBackupDayOfMonth is >= 1 and <= 28
            ? prefs.AutomatedDatabaseBackupDayOfMonth
            : 1;
        // The stored time is marked as UTC whatever Kind the database returned, and then converted
        // to local time. For example, 01:30 UTC shows as 03:30 on a machine two hours ahead of
        // UTC. A null value shows "Never".
        AutomatedDatabaseBackupLastRun = prefs?.AutomatedDatabaseBackupLastRunUtc is null
            ? "Never"
            : DateTime.SpecifyKind(prefs.AutomatedDatabaseBackupLastRunUtc.Value, DateTimeKind.Utc)
                .ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm");
        EnrichmentRescanSchedule = prefs?.EnrichmentRescanSchedule ?? "manual";
        EnrichmentRescanTime = prefs?.EnrichmentRescanTime ?? "03:00";
        // This is the same UTC-to-local conversion and "Never" fallback as the backup last-run
        // text above.
        EnrichmentRescanLastRun = prefs?.EnrichmentRescanLastRunUtc is null
            ? "Never"
            : DateTime.SpecifyKind(prefs.EnrichmentRescanLastRunUtc.Value, DateTimeKind.Utc)
                .ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm");

        // Each row sets the flag for its source name. The names must match exactly, including
        // letter case. Names not listed are ignored. If two rows share a name, the later one wins.
        // A source with no row keeps whatever flag value it already had.
        var sourceConfigs = await ctx.MetadataSourcesConfigs.ToListAsync(ct);

        foreach (var config in sourceConfigs)
        {
            switch (config.SourceName)
            {
                case "musicbrainz": MusicBrainzEnabled = config.IsEnabled; break;
                case "acousticbrainz": AcousticBrainzEnabled = config.IsEnabled; break;
                case "lastfm": LastFmEnabled = config.IsEnabled; break;
                case "genius": GeniusEnabled = config.IsEnabled; break;
                case "discogs": DiscogsEnabled = config.IsEnabled; break;
                case "acoustid": AcoustIdEnabled = config.IsEnabled; break;
                case "theaudiodb": TheAudioDbEnabled = config.IsEnabled; break;
            }
        }

        // These status texts only report whether a credential exists under each resource name; no
        // stored secret value is read here.
        LastFmKeyStatus = _credentials.HasCredential(LastFmResource) ? "[saved]" : "Not configured";
        GeniusKeyStatus = _credentials.HasCredential(GeniusResource) ? "[saved]" : "Not configured";
        DiscogsKeyStatus = _credentials.HasCredential(DiscogsResource) ? "[saved]" : "Not configured";
        AcoustIdKeyStatus = _credentials.HasCredential(AcoustIdResource) ? "[saved]" : "Not configured";
        TheAudioDbKeyStatus = _credentials.HasCredential(TheAudioDbResource) ? "[saved]" : "Not configured";
        AnthropicKeyStatus = _credentials.HasCredential(AnthropicResource) ? "[saved]" : "Not configured";
        GeminiKeyStatus = _credentials.HasCredential(GeminiResource) ? "[saved]" : "Not configured";
        OpenAiCompatibleKeyStatus = _credentials.HasCredential(OpenAiCompatibleResource) ? "[saved]" : "Not configured";
        SpotifyClientIdStatus = _credentials.HasCredential(SpotifyClientIdResource) ? "[saved]" : "Not configured";
        // Any positive port is kept, with no upper limit, unlike the remote-server port; null,
        // zero or a negative value becomes 8182.
        SpotifyOAuthPort = prefs?.SpotifyOAuthPort is > 0 ? prefs.SpotifyOAuthPort : 8182;
        await LoadSpotifyConnectionStatusAsync(ct);

        SemanticTagProvider = prefs?.SemanticTagProvider ?? "none";
        OllamaBaseUrl = prefs?.OllamaBaseUrl ?? "http://localhost:11434";
        OllamaMetadataSuggestionModel = prefs?.OllamaMetadataSuggestionModel ?? DefaultOllamaMetadataModel;
        EnsureOllamaMetadataModelVisible(OllamaMetadataSuggestionModel);
        CopilotCliModel = prefs?.CopilotCliModel ?? "claude-haiku-4.5";
        AnthropicApiModel = prefs?.AnthropicApiModel ?? "claude-haiku-4-5-20251001";
        AnthropicCliModel = prefs?.AnthropicCliModel ?? string.Empty;
        GeminiApiModel = prefs?.GeminiApiModel ?? "gemini-2.0-flash";
        GeminiCliModel = prefs?.GeminiCliModel ?? string.Empty;
        OpenAiCompatibleBaseUrl = prefs?.OpenAiCompatibleBaseUrl ?? "http://localhost:1234/v1";
        OpenAiCompatibleModel = prefs?.OpenAiCompatibleModel ?? "gpt-4o-mini";
        OpenAiCompatibleProfile = string.IsNullOrWhiteSpace(prefs?.OpenAiCompatibleProfile)
            ? "auto" : prefs.OpenAiCompatibleProfile;
        OpenAiCompatibleDenyDataCollection = prefs?.OpenAiCompatibleDenyDataCollection ?? false;
        // A null call cap becomes 0. The same applies to the per-minute and daily-token caps
        // below.
        AiMonthlyCallCapAnthropicApi = prefs?.AiMonthlyCallCapAnthropicApi ?? 0;
        AiMonthlyCallCapAnthropicCli = prefs?.AiMonthlyCallCapAnthropicCli ?? 0;
        AiMonthlyCallCapCopilotCli = prefs?.AiMonthlyCallCapCopilotCli ?? 0;
        AiMonthlyCallCapOllama = prefs?.AiMonthlyCallCapOllama ?? 0;
        AiMonthlyCallCapGeminiApi = prefs?.AiMonthlyCallCapGeminiApi ?? 0;
        AiMonthlyCallCapGeminiCli = prefs?.AiMonthlyCallCapGeminiCli ?? 0;
        AiMonthlyCallCapOpenAiCompatible = prefs?.AiMonthlyCallCapOpenAiCompatible ?? 0;
        AiRpmCapAnthropicApi = prefs?.AiRpmCapAnthropicApi ?? 0;
        AiRpmCapAnthropicCli = prefs?.AiRpmCapAnthropicCli ?? 0;
        AiRpmCapCopilotCli = prefs?.AiRpmCapCopilotCli ?? 0;
        AiRpmCapOllama = prefs?.AiRpmCapOllama ?? 0;
        AiRpmCapGeminiApi = prefs?.AiRpmCapGeminiApi ?? 0;
        AiRpmCapGeminiCli = prefs?.AiRpmCapGeminiCli ?? 0;
        AiRpmCapOpenAiCompatible = prefs?.AiRpmCapOpenAiCompatible ?? 0;
        AiDailyTokenCapAnthropicApi = prefs?.AiDailyTokenCapAnthropicApi ?? 0;
        AiDailyTokenCapAnthropicCli = prefs?.AiDailyTokenCapAnthropicCli ?? 0;
        AiDailyTokenCapCopilotCli = prefs?.AiDailyTokenCapCopilotCli ?? 0;
        AiDailyTokenCapOllama = prefs?.AiDailyTokenCapOllama ?? 0;
        AiDailyTokenCapGeminiApi = prefs?.AiDailyTokenCapGeminiApi ?? 0;
        AiDailyTokenCapGeminiCli = prefs?.AiDailyTokenCapGeminiCli ?? 0;
        AiDailyTokenCapOpenAiCompatible = prefs?.AiDailyTokenCapOpenAiCompatible ?? 0;
        AiSummaryTimeoutSeconds = prefs?.AiSummaryTimeoutSeconds ?? 30;
        AiProcessingScheduleMode = prefs?.AiProcessingScheduleMode ?? "continuous";
        AiProcessingWindowStart = prefs?.AiProcessingWindowStart ?? "22:00";
        AiProcessingWindowEnd = prefs?.AiProcessingWindowEnd ?? "06:00";
        AiBatchSize = prefs?.AiBatchSize ?? 25;
        AiBatchInterBatchDelayMs = prefs?.AiBatchInterBatchDelayMs ?? 1000;
        AiMaxConcurrency = prefs?.AiMaxConcurrency ?? 3;
        SimilarityComputationSchedule = prefs?.SimilarityComputationSchedule ?? "weekly";
        SimilarityComputationTime = prefs?.SimilarityComputationTime ?? "02:00";
        // Stored weights are used only when a row exists and HasGlobalWeights accepts it.
        // Otherwise all ten weights fall back to the defaults together, instead of field by field.
        var effectiveWeights = prefs is not null && SimilarityWeightDefaults.HasGlobalWeights(prefs) ? prefs : null;
        SimilarityWeightGenre = effectiveWeights?.SimilarityWeightGenre ?? 0.15;
        SimilarityWeightMood = effectiveWeights?.SimilarityWeightMood ?? 0.13;
        SimilarityWeightTempo = effectiveWeights?.SimilarityWeightTempo ?? 0.11;
        SimilarityWeightTone = effectiveWeights?.SimilarityWeightTone ?? 0.1;
        SimilarityWeightInstrumentation = effectiveWeights?.SimilarityWeightInstrumentation ?? 0.1;
        SimilarityWeightVocalStyle = effectiveWeights?.SimilarityWeightVocalStyle ?? 0.1;
        SimilarityWeightLyricalThemes = effectiveWeights?.SimilarityWeightLyricalThemes ?? 0.1;
        SimilarityWeightProductionStyle = effectiveWeights?.SimilarityWeightProductionStyle ?? 0.1;
        SimilarityWeightEra = effectiveWeights?.SimilarityWeightEra ?? 0.11;
        SimilarityWeightSubgenre = effectiveWeights?.SimilarityWeightSubgenre ?? 0.1;

        // The warmup state is read live from the service. N0 groups thousands in the current
        // culture, so 12 of 40 seeds and 1234567 pairs gives "Running: 12/40 seeds, 1,234,567
        // pairs" in en-US.
        IsWarmupRunning = _warmupService.IsRunning;
        WarmupStatus = _warmupService.IsRunning
            ? $"Running: {_warmupService.SeedsProcessed}/{_warmupService.SeedsTotal} seeds, {_warmupService.PairsCompleted:N0} pairs"
            : "Idle";

        // The newest run is chosen by start time, while the time shown below comes from its
        // completion. So if the newest run never completed, this shows "Never" even when older
        // runs did complete.
        var lastWarmup = await ctx.SimilarityComputationHistories
            .OrderByDescending(h => h.StartedAt)
            .FirstOrDefaultAsync(ct);
        LastWarmupTime = lastWarmup?.CompletedAt is { } dt
            ? DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "Never";
        // The idle text is replaced only when nothing is running. A status of exactly "completed"
        // reads as success; any other status string is shown as it is stored.
        if (lastWarmup is not null && !_warmupService.IsRunning)
            WarmupStatus = lastWarmup.Status == "completed"
                ? "Idle (last run succeeded)"
                : $"Last run: {lastWarmup.Status}";

        await RefreshTagNormalizationMappingsAsync(ct);
        await RefreshTagNormalizationSuggestionsAsync(ct);
        await RefreshAiUsageSummariesAsync(ct);

        // This uses the local value from the preferences read, not the current SelectedTheme,
        // which may have changed during the awaits above.
        _originalTheme = theme;
        // The device list is loaded before the saved device id is assigned. Unlike the other
        // awaited calls here, this one receives no cancellation token.
        await LoadAudioDevicesAsync();
        // This stays null when there is no row or no stored device.
        SelectedOutputDeviceId = prefs?.AudioOutputDeviceId;
        AudioOutputExclusive = prefs?.AudioOutputExclusive ?? false;
        AudioOutputChannels = prefs?.AudioOutputChannels ?? 0;
        // A null, zero or negative latency becomes 300 ms, and the same values for the buffer
        // count become 3.
        AudioBufferLatencyMs = prefs?.AudioBufferLatencyMs is > 0 ? prefs.AudioBufferLatencyMs!.Value : 300;
        AudioBufferCount = prefs?.AudioBufferCount is > 0 ? prefs.AudioBufferCount!.Value : 3;
        VolumeNormalizationEnabled = prefs?.VolumeNormalizationEnabled ?? false;
        EnableLastFmScrobbling = prefs?.EnableLastFmScrobbling ?? false;

        // When there is no Last.fm account service, the view shows a disconnected state. Otherwise
        // the authentication and status values are left to the refresh call.
        if (_lastFmAccounts is not null)
        {
            await RefreshLastFmOwnershipAsync(ct);
        }
        else
        {
            IsLastFmAuthenticated = false;
            LastFmScrobblingStatus = "Not connected";
        }
        LastFmSharedSecretStatus = _credentials.HasCredential(LastFmSharedSecretResource) ? "[saved]" : "Not configured";

        FavoritesAutoExportEnabled = prefs?.FavoritesAutoExportEnabled ?? false;
        // The export path has no default and stays null when nothing is stored.
        FavoritesAutoExportPath = prefs?.FavoritesAutoExportPath;
        FavoritesExportUseRelativePaths = prefs?.FavoritesExportUseRelativePaths ?? false;

        // This runs only after every assignment and awaited load above, so a value set later would
        // count as a user change. Some members passed here, such as the AiCallCapPeriod values,
        // are not assigned in this method. They go into the snapshot with
        // whatever value they already had.
        _snapshot = new Snapshot(
            SelectedTheme,
            AutoAcceptEnabled,
            AutoEnrichOnScan,
            WriteEnrichedMetadataToFiles,
            DownloadArtworkFromExternalSources,
            SyncArtworkToMusicFolders,
            SyncArtworkToNfoFiles,
            NotifyOnTrackChange,
            NotifyOnScanComplete,
            NotifyOnEnrichComplete,
            NotifyOnError,
            MinimizeToTray,
            CloseToTray,
            ShowVisualizer,
            ShowWaveform,
            DefaultShuffle,
            DefaultRepeatMode,
            DefaultCrossfadeEnabled,
            DefaultCrossfadeDurationMs,
            DefaultTrackTransition,
            ReplayGainMode,
            SuppressDoubleClickResetPrompt,
            TrackActiveSongInQueue,
            TrackActiveSongInLibrary,
            AlwaysRevealPlayingSongInLibrary,
            EnableAiMetadataSuggestions,
            EnableSemanticSearch,
            AiMetadataSuggestMoods,
            AiMetadataSuggestThemes,
            AiMetadataSuggestInstruments,
            UseConfidenceAwareGeniusThemes,
            UseTransientGeniusAnnotationsForThemes,
            EnableAutomatedDatabaseBackups,
            AutomatedDatabaseBackupFolder,
            AutomatedDatabaseBackupRotationCount,
            AutomatedDatabaseBackupSchedule,
            AutomatedDatabaseBackupTime,
            AutomatedDatabaseBackupDayOfWeek,
            AutomatedDatabaseBackupDayOfMonth,
            EnrichmentRescanSchedule,
            EnrichmentRescanTime,
            OllamaBaseUrl,
            OllamaMetadataSuggestionModel,
            CopilotCliModel,
            AnthropicApiModel,
            AnthropicCliModel,
            GeminiApiModel,
            GeminiCliModel,
            OpenAiCompatibleBaseUrl,
            OpenAiCompatibleModel,
            OpenAiCompatibleProfile,
            OpenAiCompatibleDenyDataCollection,
            AiMonthlyCallCapAnthropicApi,
            AiMonthlyCallCapAnthropicCli,
            AiMonthlyCallCapCopilotCli,
            AiMonthlyCallCapOllama,
            AiMonthlyCallCapGeminiApi,
            AiMonthlyCallCapGeminiCli,
            AiMonthlyCallCapOpenAiCompatible,
            AiSummaryTimeoutSeconds,
            AiCallCapPeriodAnthropicApi,
            AiCallCapPeriodAnthropicCli,
            AiCallCapPeriodCopilotCli,
            AiCallCapPeriodOllama,
            AiCallCapPeriodGeminiApi,
            AiCallCapPeriodGeminiCli,
            AiCallCapPeriodOpenAiCompatible,
            AiRpmCapAnthropicApi,
            AiRpmCapAnthropicCli,
            AiRpmCapCopilotCli,
            AiRpmCapOllama,
            AiRpmCapGeminiApi,
            AiRpmCapGeminiCli,
            AiRpmCapOpenAiCompatible,
            AiDailyTokenCapAnthropicApi,
            AiDailyTokenCapAnthropicCli,
            AiDailyTokenCapCopilotCli,
            AiDailyTokenCapOllama,
            AiDailyTokenCapGeminiApi,
            AiDailyTokenCapGeminiCli,
            AiDailyTokenCapOpenAiCompatible,
            MusicBrainzEnabled,
            AcousticBrainzEnabled,
            LastFmEnabled,
            GeniusEnabled,
            DiscogsEnabled,
            AcoustIdEnabled,
            TheAudioDbEnabled,
            SelectedOutputDeviceId,
            AudioOutputExclusive,
            AudioOutputChannels,
            AudioBufferLatencyMs,
            AudioBufferCount,
            VolumeNormalizationEnabled,
            EnableLastFmScrobbling,
            FavoritesAutoExportEnabled,
            FavoritesAutoExportPath,
            FavoritesExportUseRelativePaths,
            AiProcessingScheduleMode,
            AiProcessingWindowStart,
            AiProcessingWindowEnd,
            AiBatchSize,
            AiBatchInterBatchDelayMs,
            AiMaxConcurrency,
            SimilarityWeightGenre,
            SimilarityWeightMood,
            SimilarityWeightTempo,
            SimilarityWeightTone,
            SimilarityWeightInstrumentation,
            SimilarityWeightVocalStyle,
            SimilarityWeightLyricalThemes,
            SimilarityWeightProductionStyle,
            SimilarityWeightEra,
            SimilarityWeightSubgenre,
            ForcedOfflineMode);
    }
}
