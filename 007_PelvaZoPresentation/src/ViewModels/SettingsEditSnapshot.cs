/*
 * Records the values of an allowlist of editor properties from a ViewModel through reflection,
 * then later reports whether any of them now differ. The constructor looks up each allowlisted
 * name on the object's runtime type and reads the matching properties once. HasChanges re-reads
 * the same PropertyInfo objects from the ViewModel it is given and compares the values. The
 * snapshot must be taken before editing begins, and HasChanges should receive an instance of the
 * same type.
 */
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
        "AcousticBrainzEnabled",
        "AcoustIdApiKey",
        "AcoustIdEnabled",
        "AiBatchInterBatchDelayMs",
        "AiBatchSize",
        "AiCallCapPeriodAnthropicApi",
        "AiCallCapPeriodAnthropicCli",
        "AiCallCapPeriodCopilotCli",
        "AiCallCapPeriodGeminiApi",
        "AiCallCapPeriodGeminiCli",
        "AiCallCapPeriodOllama",
        "AiCallCapPeriodOpenAiCompatible",
        "AiDailyTokenCapAnthropicApi",
        "AiDailyTokenCapAnthropicCli",
        "AiDailyTokenCapCopilotCli",
        "AiDailyTokenCapGeminiApi",
        "AiDailyTokenCapGeminiCli",
        "AiDailyTokenCapOllama",
        "AiDailyTokenCapOpenAiCompatible",
        "AiMaxConcurrency",
        "AiMetadataSuggestInstruments",
        "AiMetadataSuggestMoods",
        "AiMetadataSuggestThemes",
        "AiMonthlyCallCapAnthropicApi",
        "AiMonthlyCallCapAnthropicCli",
        "AiMonthlyCallCapCopilotCli",
        "AiMonthlyCallCapGeminiApi",
        "AiMonthlyCallCapGeminiCli",
        "AiMonthlyCallCapOllama",
        "AiMonthlyCallCapOpenAiCompatible",
        "AiProcessingScheduleMode",
        "AiProcessingWindowEnd",
        "AiProcessingWindowStart",
        "AiRpmCapAnthropicApi",
        "AiRpmCapAnthropicCli",
        "AiRpmCapCopilotCli",
        "AiRpmCapGeminiApi",
        "AiRpmCapGeminiCli",
        "AiRpmCapOllama",
        "AiRpmCapOpenAiCompatible",
        "AiSummaryTimeoutSeconds",
        "AnthropicApiKey",
        "AnthropicApiModel",
        "AnthropicCliModel",
        "AudioBufferCount",
        "AudioBufferLatencyMs",
        "AudioOutputChannels",
        "AudioOutputExclusive",
        "AutoAcceptEnabled",
        "AutoEnrichOnScan",
        "AutomatedDatabaseBackupDayOfMonth",
        "AutomatedDatabaseBackupDayOfWeek",
        "AutomatedDatabaseBackupFolder",
        "AutomatedDatabaseBackupRotationCount",
        "AutomatedDatabaseBackupSchedule",
        "AutomatedDatabaseBackupTime",
        "CloseToTray",
        "CopilotCliModel",
        "DebugLoggingEnabled",
        "DefaultCrossfadeDurationMs",
        "DefaultRepeatMode",
        "DefaultRepeatModeDisplay",
        "DefaultShuffle",
        "DefaultTrackTransition",
        "DiscogsEnabled",
        "DiscogsToken",
        "DownloadArtworkFromExternalSources",
        "EnableAiLibrarySummaries",
        "EnableAiMetadataSuggestions",
        "EnableAiPlaylistCuration",
        "EnableAutomatedDatabaseBackups",
        "EnableLastFmScrobbling",
        "EnableSemanticSearch",
        "EnrichmentRescanSchedule",
        "EnrichmentRescanTime",
        "FavoritesAutoExportEnabled",
        "FavoritesAutoExportPath",
        "FavoritesExportUseRelativePaths",
        "ForcedOfflineMode",
        "GeminiApiKey",
        "GeminiApiModel",
        "GeminiCliModel",
        "GeniusEnabled",
        "GeniusToken",
        "LastFmApiKey",
        "LastFmEnabled",
        "LastFmSharedSecret",
        "MinimizeToTray",
        "MiniPlayerAlwaysOnTop",
        "MiniPlayerRememberPosition",
        "MusicBrainzEnabled",
        "NotifyOnEnrichComplete",
        "NotifyOnError",
        "NotifyOnScanComplete",
        "NotifyOnTrackChange",
        "OllamaBaseUrl",
        "OllamaMetadataSuggestionModel",
        "OpenAiCompatibleApiKey",
        "OpenAiCompatibleBaseUrl",
        "OpenAiCompatibleDenyDataCollection",
        "OpenAiCompatibleModel",
        "OpenAiCompatibleProfile",
        "RemoteServerAdvertiseMdns",
        "RemoteServerBindMode",
        "RemoteServerEnabled",
        "RemoteServerForwardedHeadersKnownNetworks",
        "RemoteServerPort",
        "RemoteServerPublicEndpoint",
        "RemoteServerTlsMode",
        "RemoteServerTrustForwardedHeaders",
        "RemoteServerUserCertPath",
        "ReplayGainMode",
        "ScanOnStartup",
        "SelectedAudioChannelOption",
        "SelectedOutputDevice",
        "SelectedOutputDeviceId",
        "SelectedTheme",
        "SemanticTagProvider",
        "ShowVisualizer",
        "ShowWaveform",
        "SimilarityComputationSchedule",
        "SimilarityComputationTime",
        "SimilarityWeightEra",
        "SimilarityWeightGenre",
        "SimilarityWeightInstrumentation",
        "SimilarityWeightLyricalThemes",
        "SimilarityWeightMood",
        "SimilarityWeightProductionStyle",
        "SimilarityWeightSubgenre",
        "SimilarityWeightTempo",
        "SimilarityWeightTone",
        "SimilarityWeightVocalStyle",
        "SpotifyClientId",
        "SpotifyOAuthPort",
        "SuppressDoubleClickResetPrompt",
        "SyncArtworkToMusicFolders",
        "SyncArtworkToNfoFiles",
        "TheAudioDbApiKey",
        "TheAudioDbEnabled",
        "TrackActiveSongInQueue",
        "TrackActiveSongInLibrary",
        "AlwaysRevealPlayingSongInLibrary",
        "UseConfidenceAwareGeniusThemes",
        "UseTransientGeniusAnnotationsForThemes",
        "VolumeNormalizationEnabled",
        "WriteEnrichedMetadataToFiles"
    ];

    /// <summary>
    /// Keys are PropertyInfo objects taken from the snapshotted object's runtime type.
    /// PropertyInfo.GetValue throws TargetException for an object of an unrelated type, so
    /// HasChanges must receive an instance of that type or a derived one.
    /// </summary>
    private readonly Dictionary<PropertyInfo, object?> _values;

    public SettingsEditSnapshot(object viewModel)
    {
        // GetProperty returns null for names the type lacks, and OfType drops those, so allowlist
        // entries without a matching property are skipped silently. Only writable, non-indexed
        // value-type or string properties are kept. A stored reference to a mutable object would
        // see later edits to that same object and never show a change, while boxed values and
        // strings hold their captured state. A duplicate name in the allowlist yields the same key
        // twice and makes ToDictionary throw.
        _values = EditorProperties
            .Select(name => viewModel.GetType().GetProperty(name))
            .OfType<PropertyInfo>()
            .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0 && (p.PropertyType.IsValueType || p.PropertyType == typeof(string)))
            .ToDictionary(p => p, p => p.GetValue(viewModel));
    }

    public bool HasChanges(object viewModel)
    {
        // Static Equals treats two nulls as equal and compares boxed values by content. For
        // example, a captured boxed 5 matches a freshly boxed 5, where reference equality would
        // not. Strings compare by text. Any stops at the first difference, and an empty snapshot
        // reports no changes.
        return _values.Any(pair => !Equals(pair.Value, pair.Key.GetValue(viewModel)));
    }
}
