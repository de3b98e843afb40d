/*
 * Reads stored preferences into the settings view model's bindable properties and then records a
 * snapshot of the loaded values. LoadAsync opens one database context and takes the first
 * preferences row by Id. It assigns each property from that row, using a fixed default where the
 * row or field is missing and limiting a few numeric fields to a range. It also pulls state from
 * other services (forced offline mode, the remote token, warmup progress, credential presence,
 * account status) and awaits several refresh helpers in turn. Metadata source flags come from
 * their own table and the last similarity run from a history table. The original theme and the
 * snapshot are written only after every awaited step has finished.
 */
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // One context serves every query in this method and is disposed by await using when the
        // method exits, including on exceptions or cancellation.
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        // Load user preferences
        var prefs = await context.UserPreferences
            .OrderBy(p => p.Id)
            .FirstOrDefaultAsync(ct);
        // Only the row with the lowest Id is read. If the table is empty, prefs is null and each
        // ?? below supplies its default, so AutoAcceptEnabled becomes true and
        // WriteEnrichedMetadataToFiles becomes false.
        AutoAcceptEnabled = prefs?.EnableMetadataAutoAccept ?? true;
        AutoEnrichOnScan = prefs?.AutoEnrichOnScan ?? true;
        WriteEnrichedMetadataToFiles = prefs?.WriteEnrichedMetadataToFiles ?? false;
        DownloadArtworkFromExternalSources = prefs?.DownloadArtworkFromExternalSources ?? false;
        SyncArtworkToMusicFolders = prefs?.SyncArtworkToMusicFolders ?? false;
        SyncArtworkToNfoFiles = prefs?.SyncArtworkToNfoFiles ?? false;
        // The stored theme is kept in a local so that _originalTheme can be set from it at the
        // end, after the many awaits in between.
        var loadedTheme = prefs?.Theme ?? "dark";
        SelectedTheme = loadedTheme;
        NotifyOnTrackChange = prefs?.NotifyOnTrackChange ?? true;
        NotifyOnScanComplete = prefs?.NotifyOnScanComplete ?? true;
        NotifyOnEnrichComplete = prefs?.NotifyOnEnrichComplete ?? true;
        NotifyOnError = prefs?.NotifyOnError ?? true;
        MinimizeToTray = prefs?.MinimizeToTray ?? false;
        CloseToTray = prefs?.CloseToTray ?? false;
        ShowVisualizer = prefs?.ShowVisualizer ?? false;
        ShowWaveform = prefs?.ShowWaveform ?? false;
        DefaultShuffle = prefs?.DefaultShuffle ?? false;
        // The parentheses matter. With a null prefs, null is passed to the ParseRepeatMode
        // extension so it can pick a mode. Without them, the ?. would short-circuit the whole
        // chain and the call would never run.
        DefaultRepeatMode = (prefs?.DefaultRepeatMode).ParseRepeatMode();
        DefaultCrossfadeEnabled = prefs?.DefaultCrossfadeEnabled ?? false;
        // The conditional binds looser than ??, so the else branch is (value ?? 2000). A stored 0
        // gives 2000, a stored 500 gives 500, and a missing row gives 2000 because null == 0 is
        // false.
        DefaultCrossfadeDurationMs = prefs?.DefaultCrossfadeDurationMs == 0 ? 2000 : prefs?.DefaultCrossfadeDurationMs ?? 2000;
        DefaultTrackTransition = prefs?.DefaultTrackTransition ?? "Silent";
        ReplayGainMode = prefs?.ReplayGainMode ?? "off";
        SuppressDoubleClickResetPrompt = prefs?.SuppressDoubleClickResetPrompt ?? false;
        TrackActiveSongInQueue = prefs?.TrackActiveSongInQueue ?? true;
        TrackActiveSongInLibrary = prefs?.TrackActiveSongInLibrary ?? true;
        AlwaysRevealPlayingSongInLibrary = prefs?.AlwaysRevealPlayingSongInLibrary ?? false;

        // Offline mode is read from the connectivity service, not from the preferences row.
        ForcedOfflineMode = _connectivityService.IsOfflineModeForced;
        RemoteServerEnabled = prefs?.RemoteServerEnabled ?? false;
        // The ! is safe only because a non-blank value implies prefs is non-null. A blank or
        // whitespace bind mode becomes "Loopback".
        RemoteServerBindMode = string.IsNullOrWhiteSpace(prefs?.RemoteServerBindMode) ? "Loopback" : prefs.RemoteServerBindMode!;
        // A null int? fails the pattern, so it falls back to 5734, as do 0 and 70000. 8080 is
        // kept. Accepted values are 1–65535, the valid TCP port range.
        RemoteServerPort = prefs?.RemoteServerPort is > 0 and < 65536 ? prefs.RemoteServerPort : 5734;
        RemoteServerAdvertiseMdns = prefs?.RemoteServerAdvertiseMdns ?? true;
        RemoteServerTlsMode = string.IsNullOrWhiteSpace(prefs?.RemoteServerTlsMode) ? "SelfSigned" : prefs.RemoteServerTlsMode!;
        RemoteServerUserCertPath = prefs?.RemoteServerUserCertPath ?? string.Empty;
        RemoteServerTrustForwardedHeaders = prefs?.RemoteServerTrustForwardedHeaders ?? false;
        RemoteServerForwardedHeadersKnownNetworks = prefs?.RemoteServerForwardedHeadersKnownNetworks ?? string.Empty;
        RemoteServerPublicEndpoint = prefs?.RemoteServerPublicEndpoint ?? string.Empty;
        // Keeps a separate copy of the loaded endpoint, so later edits to the bound property leave
        // this field at the loaded value.
        _savedRemoteServerPublicEndpoint = RemoteServerPublicEndpoint;
        // A failure to read or create the token is logged and replaced by an empty token, so the
        // rest of the load still runs. Cancellation raised here is caught too.
        try { RemoteServerToken = await _remoteTokenStore.GetOrCreateAsync(ct); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to read remote server token."); RemoteServerToken = string.Empty; }
        // The status is refreshed only after every remote-server property above has been assigned.
        UpdateRemoteServerStatus();
        await RefreshCertificateFingerprintAsync(ct);

        await LoadDevicesAsync(ct);

        // AI suggestions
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
        AutomatedDatabaseBackupRotationCount = prefs?.AutomatedDatabaseBackupRotationCount is > 0 ? prefs.AutomatedDatabaseBackupRotationCount : 7;
        AutomatedDatabaseBackupSchedule = prefs?.AutomatedDatabaseBackupSchedule ?? "weekly";
        AutomatedDatabaseBackupTime = prefs?.AutomatedDatabaseBackupTime ?? "02:00";
        AutomatedDatabaseBackupDayOfWeek = prefs?.AutomatedDatabaseBackupDayOfWeek ?? 0;
        // Days 1–28 exist in every calendar month. Null, 0, 29, 30 or 31 fall back to 1.
        AutomatedDatabaseBackupDayOfMonth = prefs?.AutomatedDatabaseBackupDayOfMonth is >= 1 and <= 28 ? prefs.AutomatedDatabaseBackupDayOfMonth : 1;
        // SpecifyKind marks the stored value as UTC before converting, whatever Kind it was read
        // with. For example, 01:30 UTC shown in a UTC+2 zone gives "… 03:30", and a null value
        // gives "Never".
        AutomatedDatabaseBackupLastRun = prefs?.AutomatedDatabaseBackupLastRunUtc is { } lastBackup
            ? DateTime.SpecifyKind(lastBackup, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "Never";
        EnrichmentRescanSchedule = prefs?.EnrichmentRescanSchedule ?? "manual";
        EnrichmentRescanTime = prefs?.EnrichmentRescanTime ?? "03:00";
        EnrichmentRescanLastRun = prefs?.EnrichmentRescanLastRunUtc is { } lastRescan
            ? DateTime.SpecifyKind(lastRescan, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "Never";

        // Load metadata sources
        var sources = await context.MetadataSourcesConfigs.ToListAsync(ct);
        // Only the seven listed names set a flag, and other names are ignored. A flag with no
        // matching row keeps its current value rather than being reset. If a name appears twice,
        // the later row in the unordered list wins.
        foreach (var source in sources)
        {
            switch (source.SourceName)
            {
                case "musicbrainz":
                    MusicBrainzEnabled = source.IsEnabled;
                    break;
                case "acousticbrainz":
                    AcousticBrainzEnabled = source.IsEnabled;
                    break;
                case "lastfm":
                    LastFmEnabled = source.IsEnabled;
                    break;
                case "genius":
                    GeniusEnabled = source.IsEnabled;
                    break;
                case "discogs":
                    DiscogsEnabled = source.IsEnabled;
                    break;
                case "acoustid":
                    AcoustIdEnabled = source.IsEnabled;
                    break;
                case "theaudiodb":
                    TheAudioDbEnabled = source.IsEnabled;
                    break;
            }
        }

        // Load audio device settings
        SelectedOutputDeviceId = prefs?.AudioOutputDeviceId;
        AudioOutputExclusive = prefs?.AudioOutputExclusive ?? false;
        AudioOutputChannels = prefs?.AudioOutputChannels ?? 0;
        AudioBufferLatencyMs = prefs?.AudioBufferLatencyMs ?? 300;
        AudioBufferCount = prefs?.AudioBufferCount ?? 3;
        VolumeNormalizationEnabled = prefs?.VolumeNormalizationEnabled ?? false;
        EnableLastFmScrobbling = prefs?.EnableLastFmScrobbling ?? false;
        FavoritesAutoExportEnabled = prefs?.FavoritesAutoExportEnabled ?? false;
        FavoritesAutoExportPath = prefs?.FavoritesAutoExportPath;
        FavoritesExportUseRelativePaths = prefs?.FavoritesExportUseRelativePaths ?? false;

        // Load Last.fm authentication status
        if (_lastFmAccounts != null)
        {
            // The authenticated state is resolved by the ownership refresh here. The else branch
            // covers an absent accounts service.
            await RefreshLastFmOwnershipAsync(ct);
        }
        else
        {
            IsLastFmAuthenticated = false;
            LastFmScrobblingStatus = "Not connected";
        }

        // Load available audio output devices
        LoadAudioDevices();

        // Each status only reflects whether a credential exists. No credential value is read into
        // the view model.
        LastFmKeyStatus = _credentials.HasCredential(LastFmResource) ? "[saved]" : "Not configured";
        GeniusKeyStatus = _credentials.HasCredential(GeniusResource) ? "[saved]" : "Not configured";
        DiscogsKeyStatus = _credentials.HasCredential(DiscogsResource) ? "[saved]" : "Not configured";
        AcoustIdKeyStatus = _credentials.HasCredential(AcoustIdResource) ? "[saved]" : "Not configured";
        TheAudioDbKeyStatus = _credentials.HasCredential(TheAudioDbResource) ? "[saved]" : "Not configured";
        AnthropicKeyStatus = _credentials.HasCredential(AnthropicResource) ? "[saved]" : "Not configured";
        GeminiKeyStatus = _credentials.HasCredential(GeminiResource) ? "[saved]" : "Not configured";
        OpenAiCompatibleKeyStatus = _credentials.HasCredential(OpenAiCompatibleResource) ? "[saved]" : "Not configured";
        LastFmSharedSecretStatus = _credentials.HasCredential(LastFmSharedSecretResource) ? "[saved]" : "Not configured";
        SpotifyClientIdStatus = _credentials.HasCredential(SpotifyClientIdResource) ? "[saved]" : "Not configured";
        // A null, zero or negative port falls back to 8182. There is no upper bound check here,
        // unlike the remote server port.
        SpotifyOAuthPort = prefs?.SpotifyOAuthPort is > 0 ? prefs.SpotifyOAuthPort : 8182;
        await LoadSpotifyConnectionStatusAsync(ct);

        // Semantic tags
        SemanticTagProvider = prefs?.SemanticTagProvider ?? "none";
        OllamaBaseUrl = prefs?.OllamaBaseUrl ?? "http://localhost:11434";
        OllamaMetadataSuggestionModel = prefs?.OllamaMetadataSuggestionModel ?? DefaultOllamaMetadataModel;
        // Called after the model is assigned, with the loaded or default model name.
        EnsureOllamaMetadataModelVisible(OllamaMetadataSuggestionModel);
        CopilotCliModel = prefs?.CopilotCliModel ?? "claude-haiku-4.5";
        AnthropicApiModel = prefs?.AnthropicApiModel ?? "claude-haiku-4-5-20251001";
        AnthropicCliModel = prefs?.AnthropicCliModel ?? string.Empty;
        GeminiApiModel = prefs?.GeminiApiModel ?? "gemini-2.0-flash";
        GeminiCliModel = prefs?.GeminiCliModel ?? string.Empty;
        OpenAiCompatibleBaseUrl = prefs?.OpenAiCompatibleBaseUrl ?? "http://localhost:1234/v1";
        OpenAiCompatibleModel = prefs?.OpenAiCompatibleModel ?? "gpt-4o-mini";
        // A blank or whitespace profile becomes "auto". The ! relies on prefs being non-null
        // whenever the value is non-blank.
        OpenAiCompatibleProfile = string.IsNullOrWhiteSpace(prefs?.OpenAiCompatibleProfile) ? "auto" : prefs.OpenAiCompatibleProfile!;
        OpenAiCompatibleDenyDataCollection = prefs?.OpenAiCompatibleDenyDataCollection ?? false;

        // Multi-provider quotas — persisted per provider per preset cap-window.
        AiMonthlyCallCapAnthropicApi = prefs?.AiMonthlyCallCapAnthropicApi ?? 0;
        AiMonthlyCallCapAnthropicCli = prefs?.AiMonthlyCallCapAnthropicCli ?? 0;
        AiMonthlyCallCapCopilotCli = prefs?.AiMonthlyCallCapCopilotCli ?? 0;
        AiMonthlyCallCapOllama = prefs?.AiMonthlyCallCapOllama ?? 0;
        AiMonthlyCallCapGeminiApi = prefs?.AiMonthlyCallCapGeminiApi ?? 0;
        AiMonthlyCallCapGeminiCli = prefs?.AiMonthlyCallCapGeminiCli ?? 0;
        AiMonthlyCallCapOpenAiCompatible = prefs?.AiMonthlyCallCapOpenAiCompatible ?? 0;

        // Cap window period — how long until each cap counter resets.
        AiCallCapPeriodAnthropicApi = prefs?.AiCallCapPeriodAnthropicApi ?? "monthly";
        AiCallCapPeriodAnthropicCli = prefs?.AiCallCapPeriodAnthropicCli ?? "monthly";
        AiCallCapPeriodCopilotCli = prefs?.AiCallCapPeriodCopilotCli ?? "monthly";
        AiCallCapPeriodOllama = prefs?.AiCallCapPeriodOllama ?? "monthly";
        AiCallCapPeriodGeminiApi = prefs?.AiCallCapPeriodGeminiApi ?? "monthly";
        AiCallCapPeriodGeminiCli = prefs?.AiCallCapPeriodGeminiCli ?? "monthly";
        AiCallCapPeriodOpenAiCompatible = prefs?.AiCallCapPeriodOpenAiCompatible ?? "monthly";

        // RPM cap (calls per minute) per provider.
        AiRpmCapAnthropicApi = prefs?.AiRpmCapAnthropicApi ?? 0;
        AiRpmCapAnthropicCli = prefs?.AiRpmCapAnthropicCli ?? 0;
        AiRpmCapCopilotCli = prefs?.AiRpmCapCopilotCli ?? 0;
        AiRpmCapOllama = prefs?.AiRpmCapOllama ?? 0;
        AiRpmCapGeminiApi = prefs?.AiRpmCapGeminiApi ?? 0;
        AiRpmCapGeminiCli = prefs?.AiRpmCapGeminiCli ?? 0;
        AiRpmCapOpenAiCompatible = prefs?.AiRpmCapOpenAiCompatible ?? 0;

        // Daily token caps per provider.
        AiDailyTokenCapAnthropicApi = prefs?.AiDailyTokenCapAnthropicApi ?? 0;
        AiDailyTokenCapAnthropicCli = prefs?.AiDailyTokenCapAnthropicCli ?? 0;
        AiDailyTokenCapCopilotCli = prefs?.AiDailyTokenCapCopilotCli ?? 0;
        AiDailyTokenCapOllama = prefs?.AiDailyTokenCapOllama ?? 0;
        AiDailyTokenCapGeminiApi = prefs?.AiDailyTokenCapGeminiApi ?? 0;
        AiDailyTokenCapGeminiCli = prefs?.AiDailyTokenCapGeminiCli ?? 0;
        AiDailyTokenCapOpenAiCompatible = prefs?.AiDailyTokenCapOpenAiCompatible ?? 0;
        // The summary timeout falls back to 30 seconds when unset.
        AiSummaryTimeoutSeconds = prefs?.AiSummaryTimeoutSeconds ?? 30;

        // The processing window defaults to 22:00–06:00, a range that crosses midnight.
        AiProcessingScheduleMode = prefs?.AiProcessingScheduleMode ?? "continuous";
        AiProcessingWindowStart = prefs?.AiProcessingWindowStart ?? "22:00";
        AiProcessingWindowEnd = prefs?.AiProcessingWindowEnd ?? "06:00";
        AiBatchSize = prefs?.AiBatchSize ?? 25;
        AiBatchInterBatchDelayMs = prefs?.AiBatchInterBatchDelayMs ?? 1000;
        AiMaxConcurrency = prefs?.AiMaxConcurrency ?? 3;

        // These two similarity schedule properties are not among the snapshot arguments below.
        SimilarityComputationSchedule = prefs?.SimilarityComputationSchedule ?? "weekly";
        SimilarityComputationTime = prefs?.SimilarityComputationTime ?? "02:00";

        // Load similarity weights
        UserPreferences? effectiveWeights = prefs != null && SimilarityWeightDefaults.HasGlobalWeights(prefs) ? prefs : null;
        SimilarityWeightGenre = effectiveWeights?.SimilarityWeightGenre ?? 0.15;
        SimilarityWeightMood = effectiveWeights?.SimilarityWeightMood ?? 0.13;
        SimilarityWeightTempo = effectiveWeights?.SimilarityWeightTempo ?? 0.11;
        SimilarityWeightTone = effectiveWeights?.SimilarityWeightTone ?? 0.10;
        SimilarityWeightInstrumentation = effectiveWeights?.SimilarityWeightInstrumentation ?? 0.10;
        SimilarityWeightVocalStyle = effectiveWeights?.SimilarityWeightVocalStyle ?? 0.10;
        SimilarityWeightLyricalThemes = effectiveWeights?.SimilarityWeightLyricalThemes ?? 0.10;
        SimilarityWeightProductionStyle = effectiveWeights?.SimilarityWeightProductionStyle ?? 0.10;
        SimilarityWeightEra = effectiveWeights?.SimilarityWeightEra ?? 0.11;
        SimilarityWeightSubgenre = effectiveWeights?.SimilarityWeightSubgenre ?? 0.10;

        // Warmup state
        IsWarmupRunning = _warmupService.IsRunning;
        // With 12 of 40 seeds processed and 15300 pairs, this reads "Running: 12/40 seeds, 15,300
        // pairs". The thousands separator follows the current culture.
        WarmupStatus = _warmupService.IsRunning
            ? $"Running: {_warmupService.SeedsProcessed}/{_warmupService.SeedsTotal} seeds, {_warmupService.PairsCompleted:N0} pairs"
            : "Idle";

        // Load last warmup history
        var lastWarmup = await context.SimilarityComputationHistories
            .OrderByDescending(h => h.StartedAt)
            .FirstOrDefaultAsync(ct);
        // The time comes from CompletedAt of that latest-started run. If that run has no
        // completion time, "Never" is shown even when an earlier run completed.
        LastWarmupTime = lastWarmup?.CompletedAt != null
            ? DateTime.SpecifyKind(lastWarmup.CompletedAt!.Value, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "Never";
        // History overrides the status only while no warmup is running. Status "completed" reads
        // "Idle (last run succeeded)", and any other status, say "failed", reads "Last run:
        // failed".
        if (lastWarmup != null && !_warmupService.IsRunning)
            WarmupStatus = lastWarmup.Status == "completed" ? "Idle (last run succeeded)" : $"Last run: {lastWarmup.Status}";

        // These refreshes run one after another, all on the same token. A cancellation or
        // exception here stops the method before the snapshot, leaving _snapshot from any earlier
        // load while the properties above are already updated.
        await RefreshTagNormalizationMappingsAsync(ct);
        await RefreshTagNormalizationSuggestionsAsync(ct);
        await RefreshAiUsageSummariesAsync(ct);

        // Set from the stored value, not from SelectedTheme, so any change made by the theme
        // setter is not recorded here.
        _originalTheme = loadedTheme;

        // Store snapshot for dirty-checking
        _snapshot = new Snapshot(
            SelectedTheme, AutoAcceptEnabled, AutoEnrichOnScan, WriteEnrichedMetadataToFiles, DownloadArtworkFromExternalSources,
            SyncArtworkToMusicFolders, SyncArtworkToNfoFiles, NotifyOnTrackChange, NotifyOnScanComplete, NotifyOnEnrichComplete,
            NotifyOnError, MinimizeToTray, CloseToTray, ShowVisualizer, ShowWaveform, DefaultShuffle, DefaultRepeatMode,
            DefaultCrossfadeEnabled, DefaultCrossfadeDurationMs, DefaultTrackTransition, ReplayGainMode, SuppressDoubleClickResetPrompt,
            TrackActiveSongInQueue, TrackActiveSongInLibrary, AlwaysRevealPlayingSongInLibrary,
            EnableAiMetadataSuggestions, EnableSemanticSearch, AiMetadataSuggestMoods, AiMetadataSuggestThemes,
            AiMetadataSuggestInstruments,
            UseConfidenceAwareGeniusThemes, UseTransientGeniusAnnotationsForThemes, EnableAutomatedDatabaseBackups,
            AutomatedDatabaseBackupFolder, AutomatedDatabaseBackupRotationCount, AutomatedDatabaseBackupSchedule,
            AutomatedDatabaseBackupTime, AutomatedDatabaseBackupDayOfWeek, AutomatedDatabaseBackupDayOfMonth,
            EnrichmentRescanSchedule, EnrichmentRescanTime,
            OllamaBaseUrl, OllamaMetadataSuggestionModel, CopilotCliModel, AnthropicApiModel, AnthropicCliModel, GeminiApiModel, GeminiCliModel,
            OpenAiCompatibleBaseUrl, OpenAiCompatibleModel, OpenAiCompatibleProfile, OpenAiCompatibleDenyDataCollection,
            AiMonthlyCallCapAnthropicApi, AiMonthlyCallCapAnthropicCli, AiMonthlyCallCapCopilotCli, AiMonthlyCallCapOllama,
            AiMonthlyCallCapGeminiApi, AiMonthlyCallCapGeminiCli, AiMonthlyCallCapOpenAiCompatible,
            AiSummaryTimeoutSeconds,
            AiCallCapPeriodAnthropicApi, AiCallCapPeriodAnthropicCli, AiCallCapPeriodCopilotCli, AiCallCapPeriodOllama,
            AiCallCapPeriodGeminiApi, AiCallCapPeriodGeminiCli, AiCallCapPeriodOpenAiCompatible,
            AiRpmCapAnthropicApi, AiRpmCapAnthropicCli, AiRpmCapCopilotCli, AiRpmCapOllama,
            AiRpmCapGeminiApi, AiRpmCapGeminiCli, AiRpmCapOpenAiCompatible,
            AiDailyTokenCapAnthropicApi, AiDailyTokenCapAnthropicCli, AiDailyTokenCapCopilotCli, AiDailyTokenCapOllama,
            AiDailyTokenCapGeminiApi, AiDailyTokenCapGeminiCli, AiDailyTokenCapOpenAiCompatible,
            MusicBrainzEnabled, AcousticBrainzEnabled, LastFmEnabled, GeniusEnabled, DiscogsEnabled,
            AcoustIdEnabled, TheAudioDbEnabled,
            SelectedOutputDeviceId, AudioOutputExclusive, AudioOutputChannels, AudioBufferLatencyMs, AudioBufferCount,
            VolumeNormalizationEnabled, EnableLastFmScrobbling,
            FavoritesAutoExportEnabled, FavoritesAutoExportPath, FavoritesExportUseRelativePaths,
            ForcedOfflineMode,
            AiProcessingScheduleMode, AiProcessingWindowStart, AiProcessingWindowEnd,
            AiBatchSize, AiBatchInterBatchDelayMs, AiMaxConcurrency);
    }
}
