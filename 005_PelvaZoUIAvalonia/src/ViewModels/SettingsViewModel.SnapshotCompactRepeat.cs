using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.Styling;
using PelvaZo.Data;
using PelvaZo.Data.DTOs;
using PelvaZo.Domain.Enums;
using PelvaZo.Hosting;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services.Settings;
using PelvaZo.Playback.LibVlc;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.Input;
using System.Linq.Expressions;
using static PelvaZo.UI.Avalonia.ViewModels.MetadataResultsViewModel;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    private partial record struct Snapshot(
        string Theme, bool AutoAccept, bool AutoEnrich,
        bool WriteToFiles, bool DownloadArtwork, bool SyncArtworkFolders, bool SyncArtworkNfo,
        bool NotifyTrack, bool NotifyScan, bool NotifyEnrich, bool NotifyError,
        bool MinTray, bool CloseTray,
        bool Visualizer, bool Waveform,
        bool DefaultShuffle, RepeatMode DefaultRepeat,
        bool CrossfadeEnabled, int CrossfadeDurationMs,
        string TrackTransition, string ReplayGainMode,
        bool SuppressReset,
        bool TrackActiveSongInQueue, bool TrackActiveSongInLibrary,
        bool AlwaysRevealPlayingSongInLibrary,
        bool AiMetadataEnabled, bool SemanticSearchEnabled,
        bool AiSuggestMoods, bool AiSuggestThemes, bool AiSuggestInstruments,
        bool GeniusConfidenceThemes, bool GeniusAnnotationThemes,
        bool AutoDbBackupsEnabled, string AutoDbBackupFolder, int AutoDbBackupRotationCount,
        string AutoDbBackupSchedule, string AutoDbBackupTime,
        int AutoDbBackupDayOfWeek, int AutoDbBackupDayOfMonth,
        string EnrichRescanSchedule, string EnrichRescanTime,
        string OllamaUrl, string OllamaMetadataModel,
        string CopilotCliModel,
        string AnthropicApiModel, string AnthropicCliModel,
        string GeminiApiModel, string GeminiCliModel,
        string OpenAiCompatibleBaseUrl, string OpenAiCompatibleModel, string OpenAiCompatibleProfile,
        bool OpenAiCompatibleDenyDataCollection,
        int CapAnthropicApi, int CapAnthropicCli, int CapCopilotCli,
        int CapOllama, int CapGeminiApi, int CapGeminiCli, int CapOpenAiCompatible,
        int AiSummaryTimeoutSeconds,
        string PeriodAnthropicApi, string PeriodAnthropicCli, string PeriodCopilotCli,
        string PeriodOllama, string PeriodGeminiApi, string PeriodGeminiCli, string PeriodOpenAiCompatible,
        int RpmAnthropicApi, int RpmAnthropicCli, int RpmCopilotCli,
        int RpmOllama, int RpmGeminiApi, int RpmGeminiCli, int RpmOpenAiCompatible,
        int TpdAnthropicApi, int TpdAnthropicCli, int TpdCopilotCli,
        int TpdOllama, int TpdGeminiApi, int TpdGeminiCli, int TpdOpenAiCompatible,
        bool MBEnabled, bool ABEnabled, bool LFmEnabled, bool GeniusEn, bool DiscogsEn, bool AcoustIdEn, bool TheAudioDbEn,
        string AudioDeviceId, bool AudioExclusive, int AudioChannels, int AudioLatency, int AudioBuffers,
        bool VolumeNormalization, bool LastFmScrobbling,
        bool FavAutoExport, string FavAutoExportPath, bool FavExportRelative,
        string AiProcessingScheduleMode, string AiProcessingWindowStart, string AiProcessingWindowEnd,
        int AiBatchSize, int AiBatchInterBatchDelayMs, int AiMaxConcurrency,
        double WtGenre, double WtMood, double WtTempo, double WtTone, double WtInstr,
        double WtVocal, double WtLyrical, double WtProduction, double WtEra, double WtSubgenre,
        bool ForcedOfflineMode);

}
