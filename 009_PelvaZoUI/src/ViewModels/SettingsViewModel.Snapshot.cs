/*
 * Builds the usage text shown for an AI provider from a used count, a cap and a period name, and
 * declares Snapshot, a positional record struct that holds one value for every setting on this
 * view model in a single immutable value. As a record struct, Snapshot gets value equality from
 * the language, so two instances compare equal only when every one of their fields matches.
 * FormatProviderUsage is static and reads no view-model state.
 */
using PelvaZo.Domain.Enums;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// A provider's usage as used-vs-cap over its own window, or its used count
    /// alone when it runs no cap, where a "/ cap" reads as a
    /// configured limit that was never there. The cap binds over its window, not
    /// over a calendar day, so the wording names the window rather than "today".
    /// </summary>
    internal static string FormatProviderUsage(int used, int cap, string period)
    {
        // The period is lowercased with the invariant culture, so "Daily" and "WEEKLY" match too.
        // Any other value, including "monthly", an empty string or an unknown name, falls through
        // to "this month". The period must not be null, since ToLowerInvariant is called on it.
        var window = period.ToLowerInvariant() switch
        {
            "daily" => "today",
            "weekly" => "this week",
            _ => "this month",
        };

        // A cap of exactly zero means no cap, so no "/ cap" part is shown. N0 adds group
        // separators from the current culture and no decimals. For example, with en-US, used 1234,
        // cap 5000 and "weekly" gives "1,234 / 5,000 this week", while used 12, cap 0 and "daily"
        // gives "12 today (no cap)".
        return cap == 0 ? $"{used:N0} {window} (no cap)" : $"{used:N0} / {cap:N0} {window}";
    }

    private partial record struct Snapshot(
        string Theme,
        bool AutoAccept,
        bool AutoEnrich,
        bool WriteToFiles,
        bool DownloadArtwork,
        bool SyncArtworkFolders,
        bool SyncArtworkNfo,
        bool NotifyTrack,
        bool NotifyScan,
        bool NotifyEnrich,
        bool NotifyError,
        bool MinTray,
        bool CloseTray,
        bool Visualizer,
        bool Waveform,
        bool DefaultShuffle,
        RepeatMode DefaultRepeat,
        bool CrossfadeEnabled,
        int CrossfadeDurationMs,
        string TrackTransition,
        string ReplayGainMode,
        bool SuppressReset,
        bool TrackActiveSongInQueue,
        bool TrackActiveSongInLibrary,
        bool AlwaysRevealPlayingSongInLibrary,
        bool AiMetadataEnabled,
        bool SemanticSearchEnabled,
        bool AiSuggestMoods,
        bool AiSuggestThemes,
        bool AiSuggestInstruments,
        bool GeniusConfidenceThemes,
        bool GeniusAnnotationThemes,
        bool AutoDbBackupsEnabled,
        string AutoDbBackupFolder,
        int AutoDbBackupRotationCount,
        string AutoDbBackupSchedule,
        string AutoDbBackupTime,
        int AutoDbBackupDayOfWeek,
        int AutoDbBackupDayOfMonth,
        string EnrichRescanSchedule,
        string EnrichRescanTime,
        string OllamaUrl,
        string OllamaMetadataModel,
        string CopilotCliModel,
        string AnthropicApiModel,
        string AnthropicCliModel,
        string GeminiApiModel,
        string GeminiCliModel,
        string OpenAiCompatibleBaseUrl,
        string OpenAiCompatibleModel,
        string OpenAiCompatibleProfile,
        bool OpenAiCompatibleDenyDataCollection,
        int CapAnthropicApi,
        int CapAnthropicCli,
        int CapCopilotCli,
        int CapOllama,
        int CapGeminiApi,
        int CapGeminiCli,
        int CapOpenAiCompatible,
        int AiSummaryTimeoutSeconds,
        string PeriodAnthropicApi,
        string PeriodAnthropicCli,
        string PeriodCopilotCli,
        string PeriodOllama,
        string PeriodGeminiApi,
        string PeriodGeminiCli,
        string PeriodOpenAiCompatible,
        int RpmAnthropicApi,
        int RpmAnthropicCli,
        int RpmCopilotCli,
        int RpmOllama,
        int RpmGeminiApi,
        int RpmGeminiCli,
        int RpmOpenAiCompatible,
        int TpdAnthropicApi,
        int TpdAnthropicCli,
        int TpdCopilotCli,
        int TpdOllama,
        int TpdGeminiApi,
        int TpdGeminiCli,
        int TpdOpenAiCompatible,
        bool MBEnabled,
        bool ABEnabled,
        bool LFmEnabled,
        bool GeniusEn,
        bool DiscogsEn,
        bool AcoustIdEn,
        bool TheAudioDbEn,
        string AudioDeviceId,
        bool AudioExclusive,
        int AudioChannels,
        int AudioLatency,
        int AudioBuffers,
        bool VolumeNormalization,
        bool LastFmScrobbling,
        bool FavAutoExport,
        string FavAutoExportPath,
        bool FavRelativePaths,
        bool ForcedOfflineMode,
        string AiProcessingScheduleMode,
        string AiProcessingWindowStart,
        string AiProcessingWindowEnd,
        int AiBatchSize,
        int AiBatchInterBatchDelayMs,
        int AiMaxConcurrency);
}
