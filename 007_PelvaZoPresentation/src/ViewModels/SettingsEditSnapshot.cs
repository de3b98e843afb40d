using System.Reflection;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// Captures editor property values before a settings view is closed.
/// Close handlers compare this snapshot to the current ViewModel and skip
/// persistence when the user has not changed anything.
/// </summary>
public sealed class SettingsEditSnapshot
{
    /// <summary>
    /// Editor-bound properties that SaveAsync persists when modified.
    /// This is an explicit allowlist; engine state and infrastructure
    /// properties are intentionally excluded.
    /// </summary>
    private static readonly string[] EditorProperties =
    [
        nameof(SettingsViewModel.AcousticBrainzEnabled),
        nameof(SettingsViewModel.AcoustIdApiKey),
        nameof(SettingsViewModel.AcoustIdEnabled),
        nameof(SettingsViewModel.AiBatchInterBatchDelayMs),
        nameof(SettingsViewModel.AiBatchSize),
        nameof(SettingsViewModel.AiCallCapPeriodAnthropicApi),
        nameof(SettingsViewModel.AiCallCapPeriodAnthropicCli),
        nameof(SettingsViewModel.AiCallCapPeriodCopilotCli),
        nameof(SettingsViewModel.AiCallCapPeriodGeminiApi),
        nameof(SettingsViewModel.AiCallCapPeriodGeminiCli),
        nameof(SettingsViewModel.AiCallCapPeriodOllama),
        nameof(SettingsViewModel.AiCallCapPeriodOpenAiCompatible),
        nameof(SettingsViewModel.AiDailyTokenCapAnthropicApi),
        nameof(SettingsViewModel.AiDailyTokenCapAnthropicCli),
        nameof(SettingsViewModel.AiDailyTokenCapCopilotCli),
        nameof(SettingsViewModel.AiDailyTokenCapGeminiApi),
        nameof(SettingsViewModel.AiDailyTokenCapGeminiCli),
        nameof(SettingsViewModel.AiDailyTokenCapOllama),
        nameof(SettingsViewModel.AiDailyTokenCapOpenAiCompatible),
        nameof(SettingsViewModel.AiMaxConcurrency),
        nameof(SettingsViewModel.AiMetadataSuggestInstruments),
        nameof(SettingsViewModel.AiMetadataSuggestMoods),
        nameof(SettingsViewModel.AiMetadataSuggestThemes),
        nameof(SettingsViewModel.AiMonthlyCallCapAnthropicApi),
        nameof(SettingsViewModel.AiMonthlyCallCapAnthropicCli),
        nameof(SettingsViewModel.AiMonthlyCallCapCopilotCli),
        nameof(SettingsViewModel.AiMonthlyCallCapGeminiApi),
        nameof(SettingsViewModel.AiMonthlyCallCapGeminiCli),
        nameof(SettingsViewModel.AiMonthlyCallCapOllama),
        nameof(SettingsViewModel.AiMonthlyCallCapOpenAiCompatible),
        nameof(SettingsViewModel.AiProcessingScheduleMode),
        nameof(SettingsViewModel.AiProcessingWindowEnd),
        nameof(SettingsViewModel.AiProcessingWindowStart),
        nameof(SettingsViewModel.AiRpmCapAnthropicApi),
        nameof(SettingsViewModel.AiRpmCapAnthropicCli),
        nameof(SettingsViewModel.AiRpmCapCopilotCli),
        nameof(SettingsViewModel.AiRpmCapGeminiApi),
        nameof(SettingsViewModel.AiRpmCapGeminiCli),
        nameof(SettingsViewModel.AiRpmCapOllama),
        nameof(SettingsViewModel.AiRpmCapOpenAiCompatible),
        nameof(SettingsViewModel.AiSummaryTimeoutSeconds),
        nameof(SettingsViewModel.AnthropicApiKey),
        nameof(SettingsViewModel.AnthropicApiModel),
        nameof(SettingsViewModel.AnthropicCliModel),
        nameof(SettingsViewModel.AudioBufferCount),
        nameof(SettingsViewModel.AudioBufferLatencyMs),
        nameof(SettingsViewModel.AudioOutputChannels),
        nameof(SettingsViewModel.AudioOutputExclusive),
        nameof(SettingsViewModel.AutoAcceptEnabled),
        nameof(SettingsViewModel.AutoEnrichOnScan),
        nameof(SettingsViewModel.AutomatedDatabaseBackupDayOfMonth),
        nameof(SettingsViewModel.AutomatedDatabaseBackupDayOfWeek),
        nameof(SettingsViewModel.AutomatedDatabaseBackupFolder),
        nameof(SettingsViewModel.AutomatedDatabaseBackupRotationCount),
        nameof(SettingsViewModel.AutomatedDatabaseBackupSchedule),
        nameof(SettingsViewModel.AutomatedDatabaseBackupTime),
        nameof(SettingsViewModel.CloseToTray),
        nameof(SettingsViewModel.CopilotCliModel),
        nameof(SettingsViewModel.DebugLoggingEnabled),
        nameof(SettingsViewModel.DefaultCrossfadeDurationMs),
        nameof(SettingsViewModel.DefaultRepeatMode),
        nameof(SettingsViewModel.DefaultRepeatModeDisplay),
        nameof(SettingsViewModel.DefaultShuffle),
        nameof(SettingsViewModel.DefaultTrackTransition),
        nameof(SettingsViewModel.DiscogsEnabled),
        nameof(SettingsViewModel.DiscogsToken),
        nameof(SettingsViewModel.DownloadArtworkFromExternalSources),
        nameof(SettingsViewModel.EnableAiLibrarySummaries),
        nameof(SettingsViewModel.EnableAiMetadataSuggestions),
        nameof(SettingsViewModel.EnableAiPlaylistCuration),
        nameof(SettingsViewModel.EnableAutomatedDatabaseBackups),
        nameof(SettingsViewModel.EnableLastFmScrobbling),
        nameof(SettingsViewModel.EnableSemanticSearch),
        nameof(SettingsViewModel.EnrichmentRescanSchedule),
        nameof(SettingsViewModel.EnrichmentRescanTime),
        nameof(SettingsViewModel.FavoritesAutoExportEnabled),
        nameof(SettingsViewModel.FavoritesAutoExportPath),
        nameof(SettingsViewModel.FavoritesExportUseRelativePaths),
        nameof(SettingsViewModel.ForcedOfflineMode),
        nameof(SettingsViewModel.GeminiApiKey),
        nameof(SettingsViewModel.GeminiApiModel),
        nameof(SettingsViewModel.GeminiCliModel),
        nameof(SettingsViewModel.GeniusEnabled),
        nameof(SettingsViewModel.GeniusToken),
        nameof(SettingsViewModel.LastFmApiKey),
        nameof(SettingsViewModel.LastFmEnabled),
        nameof(SettingsViewModel.LastFmSharedSecret),
        nameof(SettingsViewModel.MinimizeToTray),
        nameof(SettingsViewModel.MiniPlayerAlwaysOnTop),
        nameof(SettingsViewModel.MiniPlayerRememberPosition),
        nameof(SettingsViewModel.MusicBrainzEnabled),
        nameof(SettingsViewModel.NotifyOnEnrichComplete),
        nameof(SettingsViewModel.NotifyOnError),
        nameof(SettingsViewModel.NotifyOnScanComplete),
        nameof(SettingsViewModel.NotifyOnTrackChange),
        nameof(SettingsViewModel.OllamaBaseUrl),
        nameof(SettingsViewModel.OllamaMetadataSuggestionModel),
        nameof(SettingsViewModel.OpenAiCompatibleApiKey),
        nameof(SettingsViewModel.OpenAiCompatibleBaseUrl),
        nameof(SettingsViewModel.OpenAiCompatibleDenyDataCollection),
        nameof(SettingsViewModel.OpenAiCompatibleModel),
        nameof(SettingsViewModel.OpenAiCompatibleProfile),
        nameof(SettingsViewModel.RemoteServerAdvertiseMdns),
        nameof(SettingsViewModel.RemoteServerBindMode),
        nameof(SettingsViewModel.RemoteServerEnabled),
        nameof(SettingsViewModel.RemoteServerForwardedHeadersKnownNetworks),
        nameof(SettingsViewModel.RemoteServerPort),
        nameof(SettingsViewModel.RemoteServerPublicEndpoint),
        nameof(SettingsViewModel.RemoteServerTlsMode),
        nameof(SettingsViewModel.RemoteServerTrustForwardedHeaders),
        nameof(SettingsViewModel.RemoteServerUserCertPath),
        nameof(SettingsViewModel.ReplayGainMode),
        nameof(SettingsViewModel.ScanOnStartup),
        nameof(SettingsViewModel.SelectedAudioChannelOption),
        nameof(SettingsViewModel.SelectedOutputDevice),
        nameof(SettingsViewModel.SelectedOutputDeviceId),
        nameof(SettingsViewModel.SelectedTheme),
        nameof(SettingsViewModel.SemanticTagProvider),
        nameof(SettingsViewModel.ShowVisualizer),
        nameof(SettingsViewModel.ShowWaveform),
        nameof(SettingsViewModel.SimilarityComputationSchedule),
        nameof(SettingsViewModel.SimilarityComputationTime),
        nameof(SettingsViewModel.SimilarityWeightEra),
        nameof(SettingsViewModel.SimilarityWeightGenre),
        nameof(SettingsViewModel.SimilarityWeightInstrumentation),
        nameof(SettingsViewModel.SimilarityWeightLyricalThemes),
        nameof(SettingsViewModel.SimilarityWeightMood),
        nameof(SettingsViewModel.SimilarityWeightProductionStyle),
        nameof(SettingsViewModel.SimilarityWeightSubgenre),
        nameof(SettingsViewModel.SimilarityWeightTempo),
        nameof(SettingsViewModel.SimilarityWeightTone),
        nameof(SettingsViewModel.SimilarityWeightVocalStyle),
        nameof(SettingsViewModel.SpotifyClientId),
        nameof(SettingsViewModel.SpotifyOAuthPort),
        nameof(SettingsViewModel.SuppressDoubleClickResetPrompt),
        nameof(SettingsViewModel.SyncArtworkToMusicFolders),
        nameof(SettingsViewModel.SyncArtworkToNfoFiles),
        nameof(SettingsViewModel.TheAudioDbApiKey),
        nameof(SettingsViewModel.TheAudioDbEnabled),
        nameof(SettingsViewModel.TrackActiveSongInQueue),
        nameof(SettingsViewModel.TrackActiveSongInLibrary),
        nameof(SettingsViewModel.AlwaysRevealPlayingSongInLibrary),
        nameof(SettingsViewModel.UseConfidenceAwareGeniusThemes),
        nameof(SettingsViewModel.UseTransientGeniusAnnotationsForThemes),
        nameof(SettingsViewModel.VolumeNormalizationEnabled),
        nameof(SettingsViewModel.WriteEnrichedMetadataToFiles)
    ];

    /// <summary>
    /// Keyed by PropertyInfo so HasChanges can read the same properties back without looking them
    /// up by name again.
    /// </summary>
    private readonly Dictionary<PropertyInfo, object?> _values;

    /// <summary>
    /// Reads the values from the object's runtime type, so the same instance type should be passed
    /// to HasChanges later.
    /// </summary>
    public SettingsEditSnapshot(object viewModel)
    {
        // Names that the view model type lacks are dropped. Only writable, non-indexed value-type
        // or string properties are kept, so reference-type values are never compared by identity.
        _values = EditorProperties
            .Select(name => viewModel.GetType().GetProperty(name))
            .OfType<PropertyInfo>()
            .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0 && (p.PropertyType.IsValueType || p.PropertyType == typeof(string)))
            .ToDictionary(p => p, p => p.GetValue(viewModel));
    }

    public bool HasChanges(object viewModel)
    {
        // Equals compares value types by value and strings by content. Null on both sides counts
        // as unchanged.
        return _values.Any(pair => !Equals(pair.Value, pair.Key.GetValue(viewModel)));
    }
}
