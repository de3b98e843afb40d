/*
 * Holds a copy of the settings values in one record struct, so that a later set of values can be
 * compared against it or restored from it. Each property is given its start value by the
 * constructor parameter of the same name, so the values passed at construction become the
 * snapshot's state. Because it is a record struct, the compiler-generated equality compares every
 * listed member, and two snapshots are equal only when all of them match. The `set` accessors let
 * single values be changed on a copy after construction without touching the others. Adding a
 * setting to the snapshot means adding both a property here and a matching constructor parameter;
 * otherwise the initializer has no source to read from.
 */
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
        /// Declaring a property with the same name as a positional parameter stops the compiler
        /// from generating one, so the initializer is what copies the parameter's value in. Leaving
        /// it out would leave the property at its default, for example null here or zero for the
        /// ints below.
        /// </summary>
        public string GeminiCliModel                { get; set; } = GeminiCliModel;
        public string OpenAiCompatibleBaseUrl       { get; set; } = OpenAiCompatibleBaseUrl;
        public string OpenAiCompatibleModel         { get; set; } = OpenAiCompatibleModel;
        public string OpenAiCompatibleProfile       { get; set; } = OpenAiCompatibleProfile;
        public bool   OpenAiCompatibleDenyDataCollection { get; set; } = OpenAiCompatibleDenyDataCollection;
        /// <summary>
        /// The Cap, Period, Rpm and Tpd groups each repeat the same seven provider suffixes,
        /// AnthropicApi through OpenAiCompatible, so a new provider needs one entry in each of the
        /// four groups.
        /// </summary>
        public int CapAnthropicApi                  { get; set; } = CapAnthropicApi;
        public int CapAnthropicCli                  { get; set; } = CapAnthropicCli;
        public int CapCopilotCli                    { get; set; } = CapCopilotCli;
        public int CapOllama                        { get; set; } = CapOllama;
        public int CapGeminiApi                     { get; set; } = CapGeminiApi;
        public int CapGeminiCli                     { get; set; } = CapGeminiCli;
        public int CapOpenAiCompatible              { get; set; } = CapOpenAiCompatible;
        /// <summary>
        /// This single timeout value sits among the per-provider caps but belongs to no provider
        /// suffix.
        /// </summary>
        public int AiSummaryTimeoutSeconds          { get; set; } = AiSummaryTimeoutSeconds;
        /// <summary>
        /// The period values are stored as strings and are not parsed or checked here, so any text
        /// passed in is kept as is.
        /// </summary>
        public string PeriodAnthropicApi            { get; set; } = PeriodAnthropicApi;
        public string PeriodAnthropicCli            { get; set; } = PeriodAnthropicCli;
        public string PeriodCopilotCli              { get; set; } = PeriodCopilotCli;
        public string PeriodOllama                  { get; set; } = PeriodOllama;
        public string PeriodGeminiApi               { get; set; } = PeriodGeminiApi;
        public string PeriodGeminiCli               { get; set; } = PeriodGeminiCli;
        public string PeriodOpenAiCompatible        { get; set; } = PeriodOpenAiCompatible;
        /// <summary>
        /// The Rpm entries are ints like the caps, and the snapshot puts no range on them, so zero
        /// or negative values are kept unchanged.
        /// </summary>
        public int RpmAnthropicApi                  { get; set; } = RpmAnthropicApi;
        public int RpmAnthropicCli                  { get; set; } = RpmAnthropicCli;
        public int RpmCopilotCli                    { get; set; } = RpmCopilotCli;
        public int RpmOllama                        { get; set; } = RpmOllama;
        public int RpmGeminiApi                     { get; set; } = RpmGeminiApi;
        public int RpmGeminiCli                     { get; set; } = RpmGeminiCli;
        public int RpmOpenAiCompatible              { get; set; } = RpmOpenAiCompatible;
        public int TpdAnthropicApi                  { get; set; } = TpdAnthropicApi;
        public int TpdAnthropicCli                  { get; set; } = TpdAnthropicCli;
        public int TpdCopilotCli                    { get; set; } = TpdCopilotCli;
        public int TpdOllama                        { get; set; } = TpdOllama;
        public int TpdGeminiApi                     { get; set; } = TpdGeminiApi;
        public int TpdGeminiCli                     { get; set; } = TpdGeminiCli;
        public int TpdOpenAiCompatible              { get; set; } = TpdOpenAiCompatible;
        /// <summary>
        /// The enable flags keep the short names they are given here, and each is copied from the
        /// parameter of the same name.
        /// </summary>
        public bool   MBEnabled          { get; set; } = MBEnabled;
        public bool   ABEnabled          { get; set; } = ABEnabled;
        public bool   LFmEnabled         { get; set; } = LFmEnabled;
        public bool   GeniusEn           { get; set; } = GeniusEn;
        public bool   DiscogsEn          { get; set; } = DiscogsEn;
        public bool   AcoustIdEn         { get; set; } = AcoustIdEn;
        public bool   TheAudioDbEn       { get; set; } = TheAudioDbEn;
        /// <summary>
        /// The audio output values are copied together, so a restore puts back the device, mode and
        /// buffer numbers as one set.
        /// </summary>
        public string AudioDeviceId      { get; set; } = AudioDeviceId;
        public bool   AudioExclusive     { get; set; } = AudioExclusive;
        public int    AudioChannels      { get; set; } = AudioChannels;
        public int    AudioLatency       { get; set; } = AudioLatency;
        public int    AudioBuffers       { get; set; } = AudioBuffers;
        public bool   VolumeNormalization { get; set; } = VolumeNormalization;
        public bool   LastFmScrobbling   { get; set; } = LastFmScrobbling;
        /// <summary>
        /// The path string is copied as given, even when auto-export is off.
        /// </summary>
        public bool   FavAutoExport            { get; set; } = FavAutoExport;
        public string FavAutoExportPath        { get; set; } = FavAutoExportPath;
        public bool   FavRelativePaths         { get; set; } = FavRelativePaths;
        public bool   ForcedOfflineMode        { get; set; } = ForcedOfflineMode;
        /// <summary>
        /// The schedule mode and window bounds are kept as raw strings, with the batch and
        /// concurrency counts as ints beside them.
        /// </summary>
        public string AiProcessingScheduleMode { get; set; } = AiProcessingScheduleMode;
        public string AiProcessingWindowStart  { get; set; } = AiProcessingWindowStart;
        public string AiProcessingWindowEnd    { get; set; } = AiProcessingWindowEnd;
        public int    AiBatchSize              { get; set; } = AiBatchSize;
        public int    AiBatchInterBatchDelayMs { get; set; } = AiBatchInterBatchDelayMs;
        public int    AiMaxConcurrency         { get; set; } = AiMaxConcurrency;
    }
}
