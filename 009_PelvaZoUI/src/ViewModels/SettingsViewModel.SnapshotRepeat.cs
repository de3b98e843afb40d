using PelvaZo.Application.Services;
using PelvaZo.Application.Services.Playback;
using PelvaZo.Data.Models;
using PelvaZo.Domain.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services.PremiumFeatures.FavoritesExport;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Application.Services.Playback.Plugin;
using PelvaZo.Domain.Enums;
using PelvaZo.Services;
using PelvaZo.Services.Helper;
using PelvaZo.UI.Theme;
using PelvaZo.Presentation.Helpers;
using PelvaZo.UI.Presentation.Services;
using Velopack;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    // ── Snapshot of persisted values for discard-on-navigation ──────────────
    private partial record struct Snapshot
    {
        /// <summary>
        /// As a record struct, it compares every property by value, so any property added here also
        /// takes part in the unsaved-change check. Assigning a snapshot copies all fields, so later
        /// edits to the live settings never change a stored copy.
        /// </summary>
        public string GeminiCliModel                { get; set; }
        /// <summary>
        /// String properties compare ordinally and case-sensitively, so a change in letter case or
        /// trailing whitespace counts as an unsaved change. A null value and an empty string also
        /// count as different.
        /// </summary>
        public string OpenAiCompatibleBaseUrl       { get; set; }
        public string OpenAiCompatibleModel         { get; set; }
        public string OpenAiCompatibleProfile       { get; set; }
        public bool   OpenAiCompatibleDenyDataCollection { get; set; }
        public int CapAnthropicApi                  { get; set; }
        public int CapAnthropicCli                  { get; set; }
        public int CapCopilotCli                    { get; set; }
        public int CapOllama                        { get; set; }
        public int CapGeminiApi                     { get; set; }
        public int CapGeminiCli                     { get; set; }
        public int CapOpenAiCompatible              { get; set; }
        public int AiSummaryTimeoutSeconds          { get; set; }
        /// <summary>
        /// Periods are kept as text and compared exactly as stored, not as parsed durations.
        /// </summary>
        public string PeriodAnthropicApi            { get; set; }
        public string PeriodAnthropicCli            { get; set; }
        public string PeriodCopilotCli              { get; set; }
        public string PeriodOllama                  { get; set; }
        public string PeriodGeminiApi               { get; set; }
        public string PeriodGeminiCli               { get; set; }
        public string PeriodOpenAiCompatible        { get; set; }
        public int RpmAnthropicApi                  { get; set; }
        public int RpmAnthropicCli                  { get; set; }
        public int RpmCopilotCli                    { get; set; }
        public int RpmOllama                        { get; set; }
        public int RpmGeminiApi                     { get; set; }
        public int RpmGeminiCli                     { get; set; }
        public int RpmOpenAiCompatible              { get; set; }
        public int TpdAnthropicApi                  { get; set; }
        public int TpdAnthropicCli                  { get; set; }
        public int TpdCopilotCli                    { get; set; }
        public int TpdOllama                        { get; set; }
        public int TpdGeminiApi                     { get; set; }
        public int TpdGeminiCli                     { get; set; }
        public int TpdOpenAiCompatible              { get; set; }
        public bool   MBEnabled          { get; set; }
        public bool   ABEnabled          { get; set; }
        public bool   LFmEnabled         { get; set; }
        public bool   GeniusEn           { get; set; }
        public bool   DiscogsEn          { get; set; }
        public bool   AcoustIdEn         { get; set; }
        public bool   TheAudioDbEn       { get; set; }
        /// <summary>
        /// A null device id and an empty one compare unequal here.
        /// </summary>
        public string AudioDeviceId      { get; set; }
        public bool   AudioExclusive     { get; set; }
        public int    AudioChannels      { get; set; }
        public int    AudioLatency       { get; set; }
        public int    AudioBuffers       { get; set; }
        public bool   VolumeNormalization { get; set; }
        public bool   LastFmScrobbling   { get; set; }
        public bool   FavAutoExport            { get; set; }
        public string FavAutoExportPath        { get; set; }
        public bool   FavRelativePaths         { get; set; }
        public bool   ForcedOfflineMode        { get; set; }
        /// <summary>
        /// The window bounds are compared as plain text, so two spellings of the same time register
        /// as a change.
        /// </summary>
        public string AiProcessingScheduleMode { get; set; }
        public string AiProcessingWindowStart  { get; set; }
        public string AiProcessingWindowEnd    { get; set; }
        public int    AiBatchSize              { get; set; }
        public int    AiBatchInterBatchDelayMs { get; set; }
        public int    AiMaxConcurrency         { get; set; }
    }
}
