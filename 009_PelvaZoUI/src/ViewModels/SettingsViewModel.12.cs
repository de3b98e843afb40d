using System;
using System.Collections.Generic;
using PelvaZo.Domain.Enums;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels
{
    public partial class SettingsViewModel : SettingsViewModelBase
    {
        private partial struct Snapshot : IEquatable<Snapshot>
        {
            /// <summary>
            /// Exposes every captured setting by position, so a snapshot can be unpacked with one
            /// tuple-style deconstruction. The parameter order is a contract with every caller that
            /// unpacks this way. Many neighbours share a type, with long runs of bool, int and
            /// string, so swapping two of them still compiles but hands values to the wrong names.
            /// A field added to the snapshot has to be added here, in GetHashCode and in Equals
            /// together. A field left out of Equals means a change to that setting is never seen as
            /// a difference between snapshots.
            /// </summary>
            public readonly void Deconstruct(
                out string Theme,
                out bool AutoAccept,
                out bool AutoEnrich,
                out bool WriteToFiles,
                out bool DownloadArtwork,
                out bool SyncArtworkFolders,
                out bool SyncArtworkNfo,
                out bool NotifyTrack,
                out bool NotifyScan,
                out bool NotifyEnrich,
                out bool NotifyError,
                out bool MinTray,
                out bool CloseTray,
                out bool Visualizer,
                out bool Waveform,
                out bool DefaultShuffle,
                out RepeatMode DefaultRepeat,
                out bool CrossfadeEnabled,
                out int CrossfadeDurationMs,
                out string TrackTransition,
                out string ReplayGainMode,
                out bool SuppressReset,
                out bool TrackActiveSongInQueue,
                out bool TrackActiveSongInLibrary,
                out bool AlwaysRevealPlayingSongInLibrary,
                out bool AiMetadataEnabled,
                out bool SemanticSearchEnabled,
                out bool AiSuggestMoods,
                out bool AiSuggestThemes,
                out bool AiSuggestInstruments,
                out bool GeniusConfidenceThemes,
                out bool GeniusAnnotationThemes,
                out bool AutoDbBackupsEnabled,
                out string AutoDbBackupFolder,
                out int AutoDbBackupRotationCount,
                out string AutoDbBackupSchedule,
                out string AutoDbBackupTime,
                out int AutoDbBackupDayOfWeek,
                out int AutoDbBackupDayOfMonth,
                out string EnrichRescanSchedule,
                out string EnrichRescanTime,
                out string OllamaUrl,
                out string OllamaMetadataModel,
                out string CopilotCliModel,
                out string AnthropicApiModel,
                out string AnthropicCliModel,
                out string GeminiApiModel,
                out string GeminiCliModel,
                out string OpenAiCompatibleBaseUrl,
                out string OpenAiCompatibleModel,
                out string OpenAiCompatibleProfile,
                out bool OpenAiCompatibleDenyDataCollection,
                out int CapAnthropicApi,
                out int CapAnthropicCli,
                out int CapCopilotCli,
                out int CapOllama,
                out int CapGeminiApi,
                out int CapGeminiCli,
                out int CapOpenAiCompatible,
                out int AiSummaryTimeoutSeconds,
                out string PeriodAnthropicApi,
                out string PeriodAnthropicCli,
                out string PeriodCopilotCli,
                out string PeriodOllama,
                out string PeriodGeminiApi,
                out string PeriodGeminiCli,
                out string PeriodOpenAiCompatible,
                out int RpmAnthropicApi,
                out int RpmAnthropicCli,
                out int RpmCopilotCli,
                out int RpmOllama,
                out int RpmGeminiApi,
                out int RpmGeminiCli,
                out int RpmOpenAiCompatible,
                out int TpdAnthropicApi,
                out int TpdAnthropicCli,
                out int TpdCopilotCli,
                out int TpdOllama,
                out int TpdGeminiApi,
                out int TpdGeminiCli,
                out int TpdOpenAiCompatible,
                out bool MBEnabled,
                out bool ABEnabled,
                out bool LFmEnabled,
                out bool GeniusEn,
                out bool DiscogsEn,
                out bool AcoustIdEn,
                out bool TheAudioDbEn,
                out string AudioDeviceId,
                out bool AudioExclusive,
                out int AudioChannels,
                out int AudioLatency,
                out int AudioBuffers,
                out bool VolumeNormalization,
                out bool LastFmScrobbling,
                out bool FavAutoExport,
                out string FavAutoExportPath,
                out bool FavRelativePaths,
                out bool ForcedOfflineMode,
                out string AiProcessingScheduleMode,
                out string AiProcessingWindowStart,
                out string AiProcessingWindowEnd,
                out int AiBatchSize,
                out int AiBatchInterBatchDelayMs,
                out int AiMaxConcurrency)
            {
                // The out parameters have the same names as the fields, so the "this." prefix is
                // what reads the field. Without it, the right-hand side would read the
                // still-unassigned out parameter, which does not compile.
                Theme = this.Theme;
                AutoAccept = this.AutoAccept;
                AutoEnrich = this.AutoEnrich;
                WriteToFiles = this.WriteToFiles;
                DownloadArtwork = this.DownloadArtwork;
                SyncArtworkFolders = this.SyncArtworkFolders;
                SyncArtworkNfo = this.SyncArtworkNfo;
                NotifyTrack = this.NotifyTrack;
                NotifyScan = this.NotifyScan;
                NotifyEnrich = this.NotifyEnrich;
                NotifyError = this.NotifyError;
                MinTray = this.MinTray;
                CloseTray = this.CloseTray;
                Visualizer = this.Visualizer;
                Waveform = this.Waveform;
                DefaultShuffle = this.DefaultShuffle;
                DefaultRepeat = this.DefaultRepeat;
                CrossfadeEnabled = this.CrossfadeEnabled;
                CrossfadeDurationMs = this.CrossfadeDurationMs;
                TrackTransition = this.TrackTransition;
                ReplayGainMode = this.ReplayGainMode;
                SuppressReset = this.SuppressReset;
                TrackActiveSongInQueue = this.TrackActiveSongInQueue;
                TrackActiveSongInLibrary = this.TrackActiveSongInLibrary;
                AlwaysRevealPlayingSongInLibrary = this.AlwaysRevealPlayingSongInLibrary;
                AiMetadataEnabled = this.AiMetadataEnabled;
                SemanticSearchEnabled = this.SemanticSearchEnabled;
                AiSuggestMoods = this.AiSuggestMoods;
                AiSuggestThemes = this.AiSuggestThemes;
                AiSuggestInstruments = this.AiSuggestInstruments;
                GeniusConfidenceThemes = this.GeniusConfidenceThemes;
                GeniusAnnotationThemes = this.GeniusAnnotationThemes;
                AutoDbBackupsEnabled = this.AutoDbBackupsEnabled;
                AutoDbBackupFolder = this.AutoDbBackupFolder;
                AutoDbBackupRotationCount = this.AutoDbBackupRotationCount;
                AutoDbBackupSchedule = this.AutoDbBackupSchedule;
                AutoDbBackupTime = this.AutoDbBackupTime;
                AutoDbBackupDayOfWeek = this.AutoDbBackupDayOfWeek;
                AutoDbBackupDayOfMonth = this.AutoDbBackupDayOfMonth;
                EnrichRescanSchedule = this.EnrichRescanSchedule;
                EnrichRescanTime = this.EnrichRescanTime;
                OllamaUrl = this.OllamaUrl;
                OllamaMetadataModel = this.OllamaMetadataModel;
                CopilotCliModel = this.CopilotCliModel;
                AnthropicApiModel = this.AnthropicApiModel;
                AnthropicCliModel = this.AnthropicCliModel;
                GeminiApiModel = this.GeminiApiModel;
                GeminiCliModel = this.GeminiCliModel;
                OpenAiCompatibleBaseUrl = this.OpenAiCompatibleBaseUrl;
                OpenAiCompatibleModel = this.OpenAiCompatibleModel;
                OpenAiCompatibleProfile = this.OpenAiCompatibleProfile;
                OpenAiCompatibleDenyDataCollection = this.OpenAiCompatibleDenyDataCollection;
                CapAnthropicApi = this.CapAnthropicApi;
                CapAnthropicCli = this.CapAnthropicCli;
                CapCopilotCli = this.CapCopilotCli;
                CapOllama = this.CapOllama;
                CapGeminiApi = this.CapGeminiApi;
                CapGeminiCli = this.CapGeminiCli;
                CapOpenAiCompatible = this.CapOpenAiCompatible;
                AiSummaryTimeoutSeconds = this.AiSummaryTimeoutSeconds;
                PeriodAnthropicApi = this.PeriodAnthropicApi;
                PeriodAnthropicCli = this.PeriodAnthropicCli;
                PeriodCopilotCli = this.PeriodCopilotCli;
                PeriodOllama = this.PeriodOllama;
                PeriodGeminiApi = this.PeriodGeminiApi;
                PeriodGeminiCli = this.PeriodGeminiCli;
                PeriodOpenAiCompatible = this.PeriodOpenAiCompatible;
                RpmAnthropicApi = this.RpmAnthropicApi;
                RpmAnthropicCli = this.RpmAnthropicCli;
                RpmCopilotCli = this.RpmCopilotCli;
                RpmOllama = this.RpmOllama;
                RpmGeminiApi = this.RpmGeminiApi;
                RpmGeminiCli = this.RpmGeminiCli;
                RpmOpenAiCompatible = this.RpmOpenAiCompatible;
                TpdAnthropicApi = this.TpdAnthropicApi;
                TpdAnthropicCli = this.TpdAnthropicCli;
                TpdCopilotCli = this.TpdCopilotCli;
                TpdOllama = this.TpdOllama;
                TpdGeminiApi = this.TpdGeminiApi;
                TpdGeminiCli = this.TpdGeminiCli;
                TpdOpenAiCompatible = this.TpdOpenAiCompatible;
                MBEnabled = this.MBEnabled;
                ABEnabled = this.ABEnabled;
                LFmEnabled = this.LFmEnabled;
                GeniusEn = this.GeniusEn;
                DiscogsEn = this.DiscogsEn;
                AcoustIdEn = this.AcoustIdEn;
                TheAudioDbEn = this.TheAudioDbEn;
                AudioDeviceId = this.AudioDeviceId;
                AudioExclusive = this.AudioExclusive;
                AudioChannels = this.AudioChannels;
                AudioLatency = this.AudioLatency;
                AudioBuffers = this.AudioBuffers;
                VolumeNormalization = this.VolumeNormalization;
                LastFmScrobbling = this.LastFmScrobbling;
                FavAutoExport = this.FavAutoExport;
                FavAutoExportPath = this.FavAutoExportPath;
                FavRelativePaths = this.FavRelativePaths;
                ForcedOfflineMode = this.ForcedOfflineMode;
                AiProcessingScheduleMode = this.AiProcessingScheduleMode;
                AiProcessingWindowStart = this.AiProcessingWindowStart;
                AiProcessingWindowEnd = this.AiProcessingWindowEnd;
                AiBatchSize = this.AiBatchSize;
                AiBatchInterBatchDelayMs = this.AiBatchInterBatchDelayMs;
                AiMaxConcurrency = this.AiMaxConcurrency;
            }

            /// <summary>
            /// Hashes exactly the fields that Equals compares. This keeps the rule that equal
            /// snapshots produce equal hashes. A field hashed here but not compared in Equals could
            /// give two equal snapshots different hashes and break set or dictionary lookups keyed
            /// on them.
            /// </summary>
            public override readonly int GetHashCode()
            {
                // HashCode is seeded randomly per process, so the same snapshot hashes differently
                // from one run to the next. The result is only good for in-memory comparison and
                // must never be stored or compared across sessions.
                var hash = new HashCode();
                // Null strings are accepted and hash consistently, so an unset text setting does
                // not throw here.
                hash.Add(Theme);
                hash.Add(AutoAccept);
                hash.Add(AutoEnrich);
                hash.Add(WriteToFiles);
                hash.Add(DownloadArtwork);
                hash.Add(SyncArtworkFolders);
                hash.Add(SyncArtworkNfo);
                hash.Add(NotifyTrack);
                hash.Add(NotifyScan);
                hash.Add(NotifyEnrich);
                hash.Add(NotifyError);
                hash.Add(MinTray);
                hash.Add(CloseTray);
                hash.Add(Visualizer);
                hash.Add(Waveform);
                hash.Add(DefaultShuffle);
                hash.Add(DefaultRepeat);
                hash.Add(CrossfadeEnabled);
                hash.Add(CrossfadeDurationMs);
                hash.Add(TrackTransition);
                hash.Add(ReplayGainMode);
                hash.Add(SuppressReset);
                hash.Add(TrackActiveSongInQueue);
                hash.Add(TrackActiveSongInLibrary);
                hash.Add(AlwaysRevealPlayingSongInLibrary);
                hash.Add(AiMetadataEnabled);
                hash.Add(SemanticSearchEnabled);
                hash.Add(AiSuggestMoods);
                hash.Add(AiSuggestThemes);
                hash.Add(AiSuggestInstruments);
                hash.Add(GeniusConfidenceThemes);
                hash.Add(GeniusAnnotationThemes);
                hash.Add(AutoDbBackupsEnabled);
                hash.Add(AutoDbBackupFolder);
                hash.Add(AutoDbBackupRotationCount);
                hash.Add(AutoDbBackupSchedule);
                hash.Add(AutoDbBackupTime);
                hash.Add(AutoDbBackupDayOfWeek);
                hash.Add(AutoDbBackupDayOfMonth);
                hash.Add(EnrichRescanSchedule);
                hash.Add(EnrichRescanTime);
                hash.Add(OllamaUrl);
                hash.Add(OllamaMetadataModel);
                hash.Add(CopilotCliModel);
                hash.Add(AnthropicApiModel);
                hash.Add(AnthropicCliModel);
                hash.Add(GeminiApiModel);
                hash.Add(GeminiCliModel);
                hash.Add(OpenAiCompatibleBaseUrl);
                hash.Add(OpenAiCompatibleModel);
                hash.Add(OpenAiCompatibleProfile);
                hash.Add(OpenAiCompatibleDenyDataCollection);
                hash.Add(CapAnthropicApi);
                hash.Add(CapAnthropicCli);
                hash.Add(CapCopilotCli);
                hash.Add(CapOllama);
                hash.Add(CapGeminiApi);
                hash.Add(CapGeminiCli);
                hash.Add(CapOpenAiCompatible);
                hash.Add(AiSummaryTimeoutSeconds);
                hash.Add(PeriodAnthropicApi);
                hash.Add(PeriodAnthropicCli);
                hash.Add(PeriodCopilotCli);
                hash.Add(PeriodOllama);
                hash.Add(PeriodGeminiApi);
                hash.Add(PeriodGeminiCli);
                hash.Add(PeriodOpenAiCompatible);
                hash.Add(RpmAnthropicApi);
                hash.Add(RpmAnthropicCli);
                hash.Add(RpmCopilotCli);
                hash.Add(RpmOllama);
                hash.Add(RpmGeminiApi);
                hash.Add(RpmGeminiCli);
                hash.Add(RpmOpenAiCompatible);
                hash.Add(TpdAnthropicApi);
                hash.Add(TpdAnthropicCli);
                hash.Add(TpdCopilotCli);
                hash.Add(TpdOllama);
                hash.Add(TpdGeminiApi);
                hash.Add(TpdGeminiCli);
                hash.Add(TpdOpenAiCompatible);
                hash.Add(MBEnabled);
                hash.Add(ABEnabled);
                hash.Add(LFmEnabled);
                hash.Add(GeniusEn);
                hash.Add(DiscogsEn);
                hash.Add(AcoustIdEn);
                hash.Add(TheAudioDbEn);
                hash.Add(AudioDeviceId);
                hash.Add(AudioExclusive);
                hash.Add(AudioChannels);
                hash.Add(AudioLatency);
                hash.Add(AudioBuffers);
                hash.Add(VolumeNormalization);
                hash.Add(LastFmScrobbling);
                hash.Add(FavAutoExport);
                hash.Add(FavAutoExportPath);
                hash.Add(FavRelativePaths);
                hash.Add(ForcedOfflineMode);
                hash.Add(AiProcessingScheduleMode);
                hash.Add(AiProcessingWindowStart);
                hash.Add(AiProcessingWindowEnd);
                hash.Add(AiBatchSize);
                hash.Add(AiBatchInterBatchDelayMs);
                hash.Add(AiMaxConcurrency);
                return hash.ToHashCode();
            }

            /// <summary>
            /// The type test fails for null and for any other type, and both return false. A boxed
            /// Snapshot is unboxed and compared field by field.
            /// </summary>
            public override readonly bool Equals(object? obj)
                => obj is Snapshot && Equals((Snapshot)obj);

            /// <summary>
            /// Compares every field. The &amp;&amp; chain stops at the first difference, so a
            /// change to an early field such as Theme is found fastest. Strings use ordinal,
            /// case-sensitive equality, so "Dark" and "dark" count as a change. A null string also
            /// differs from an empty one, so any trimming or normalising has to happen before a
            /// snapshot is taken. Otherwise a text box that only looks unchanged can still compare
            /// as different. DefaultRepeat compares by its underlying enum value.
            /// </summary>
            public readonly bool Equals(Snapshot other)
                => Theme == other.Theme
                && AutoAccept == other.AutoAccept
                && AutoEnrich == other.AutoEnrich
                && WriteToFiles == other.WriteToFiles
                && DownloadArtwork == other.DownloadArtwork
                && SyncArtworkFolders == other.SyncArtworkFolders
                && SyncArtworkNfo == other.SyncArtworkNfo
                && NotifyTrack == other.NotifyTrack
                && NotifyScan == other.NotifyScan
                && NotifyEnrich == other.NotifyEnrich
                && NotifyError == other.NotifyError
                && MinTray == other.MinTray
                && CloseTray == other.CloseTray
                && Visualizer == other.Visualizer
                && Waveform == other.Waveform
                && DefaultShuffle == other.DefaultShuffle
                && DefaultRepeat == other.DefaultRepeat
                && CrossfadeEnabled == other.CrossfadeEnabled
                && CrossfadeDurationMs == other.CrossfadeDurationMs
                && TrackTransition == other.TrackTransition
                && ReplayGainMode == other.ReplayGainMode
                && SuppressReset == other.SuppressReset
                && TrackActiveSongInQueue == other.TrackActiveSongInQueue
                && TrackActiveSongInLibrary == other.TrackActiveSongInLibrary
                && AlwaysRevealPlayingSongInLibrary == other.AlwaysRevealPlayingSongInLibrary
                && AiMetadataEnabled == other.AiMetadataEnabled
                && SemanticSearchEnabled == other.SemanticSearchEnabled
                && AiSuggestMoods == other.AiSuggestMoods
                && AiSuggestThemes == other.AiSuggestThemes
                && AiSuggestInstruments == other.AiSuggestInstruments
                && GeniusConfidenceThemes == other.GeniusConfidenceThemes
                && GeniusAnnotationThemes == other.GeniusAnnotationThemes
                && AutoDbBackupsEnabled == other.AutoDbBackupsEnabled
                && AutoDbBackupFolder == other.AutoDbBackupFolder
                && AutoDbBackupRotationCount == other.AutoDbBackupRotationCount
                && AutoDbBackupSchedule == other.AutoDbBackupSchedule
                && AutoDbBackupTime == other.AutoDbBackupTime
                && AutoDbBackupDayOfWeek == other.AutoDbBackupDayOfWeek
                && AutoDbBackupDayOfMonth == other.AutoDbBackupDayOfMonth
                && EnrichRescanSchedule == other.EnrichRescanSchedule
                && EnrichRescanTime == other.EnrichRescanTime
                && OllamaUrl == other.OllamaUrl
                && OllamaMetadataModel == other.OllamaMetadataModel
                && CopilotCliModel == other.CopilotCliModel
                && AnthropicApiModel == other.AnthropicApiModel
                && AnthropicCliModel == other.AnthropicCliModel
                && GeminiApiModel == other.GeminiApiModel
                && GeminiCliModel == other.GeminiCliModel
                && OpenAiCompatibleBaseUrl == other.OpenAiCompatibleBaseUrl
                && OpenAiCompatibleModel == other.OpenAiCompatibleModel
                && OpenAiCompatibleProfile == other.OpenAiCompatibleProfile
                && OpenAiCompatibleDenyDataCollection == other.OpenAiCompatibleDenyDataCollection
                && CapAnthropicApi == other.CapAnthropicApi
                && CapAnthropicCli == other.CapAnthropicCli
                && CapCopilotCli == other.CapCopilotCli
                && CapOllama == other.CapOllama
                && CapGeminiApi == other.CapGeminiApi
                && CapGeminiCli == other.CapGeminiCli
                && CapOpenAiCompatible == other.CapOpenAiCompatible
                && AiSummaryTimeoutSeconds == other.AiSummaryTimeoutSeconds
                && PeriodAnthropicApi == other.PeriodAnthropicApi
                && PeriodAnthropicCli == other.PeriodAnthropicCli
                && PeriodCopilotCli == other.PeriodCopilotCli
                && PeriodOllama == other.PeriodOllama
                && PeriodGeminiApi == other.PeriodGeminiApi
                && PeriodGeminiCli == other.PeriodGeminiCli
                && PeriodOpenAiCompatible == other.PeriodOpenAiCompatible
                && RpmAnthropicApi == other.RpmAnthropicApi
                && RpmAnthropicCli == other.RpmAnthropicCli
                && RpmCopilotCli == other.RpmCopilotCli
                && RpmOllama == other.RpmOllama
                && RpmGeminiApi == other.RpmGeminiApi
                && RpmGeminiCli == other.RpmGeminiCli
                && RpmOpenAiCompatible == other.RpmOpenAiCompatible
                && TpdAnthropicApi == other.TpdAnthropicApi
                && TpdAnthropicCli == other.TpdAnthropicCli
                && TpdCopilotCli == other.TpdCopilotCli
                && TpdOllama == other.TpdOllama
                && TpdGeminiApi == other.TpdGeminiApi
                && TpdGeminiCli == other.TpdGeminiCli
                && TpdOpenAiCompatible == other.TpdOpenAiCompatible
                && MBEnabled == other.MBEnabled
                && ABEnabled == other.ABEnabled
                && LFmEnabled == other.LFmEnabled
                && GeniusEn == other.GeniusEn
                && DiscogsEn == other.DiscogsEn
                && AcoustIdEn == other.AcoustIdEn
                && TheAudioDbEn == other.TheAudioDbEn
                && AudioDeviceId == other.AudioDeviceId
                && AudioExclusive == other.AudioExclusive
                && AudioChannels == other.AudioChannels
                && AudioLatency == other.AudioLatency
                && AudioBuffers == other.AudioBuffers
                && VolumeNormalization == other.VolumeNormalization
                && LastFmScrobbling == other.LastFmScrobbling
                && FavAutoExport == other.FavAutoExport
                && FavAutoExportPath == other.FavAutoExportPath
                && FavRelativePaths == other.FavRelativePaths
                && ForcedOfflineMode == other.ForcedOfflineMode
                && AiProcessingScheduleMode == other.AiProcessingScheduleMode
                && AiProcessingWindowStart == other.AiProcessingWindowStart
                && AiProcessingWindowEnd == other.AiProcessingWindowEnd
                && AiBatchSize == other.AiBatchSize
                && AiBatchInterBatchDelayMs == other.AiBatchInterBatchDelayMs
                && AiMaxConcurrency == other.AiMaxConcurrency;
        }

        /// <summary>
        /// Shape of the model list read back from the local model server. Only the list of entries
        /// is mapped, and any other top-level fields in the reply are not kept.
        /// </summary>
        private sealed class OllamaTagsResponse
        {
            /// <summary>
            /// Null when the reply has no models array at all, while an empty array gives an empty
            /// list. Code reading this has to handle both cases before iterating.
            /// </summary>
            public List<OllamaModelInfo>? Models { get; set; }
        }

        /// <summary>
        /// One entry of the model list. Only the model name is kept.
        /// </summary>
        private sealed class OllamaModelInfo
        {
            /// <summary>
            /// Starts non-null, so an entry without a name yields an empty string rather than null.
            /// Such entries still reach callers unless they are filtered out.
            /// </summary>
            public string Name { get; set; } = string.Empty;
        }
    }
}
