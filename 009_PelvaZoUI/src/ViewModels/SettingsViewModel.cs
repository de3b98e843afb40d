/*
 * Partial view model for the settings modal, built on SettingsViewModelBase, that keeps each
 * editable option as an observable property, mostly generated by CommunityToolkit from the
 * lowercase fields. Read-only helper properties turn stored mode and provider strings into
 * booleans for the view. IsDirty compares the live values with the stored _snapshot and the saved
 * remote endpoint, so anything that commits settings must refresh both. The readonly fields hold
 * the services the screen works with, and the Saved and Cancelled events let the shell close the
 * modal.
 */
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Playback.NAudio;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Remote.Server.Tls;
using PelvaZo.Services;
using PelvaZo.UI.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Velopack;

namespace PelvaZo.UI.ViewModels;

/// <summary>Settings screen for configuring the metadata enrichment service pipeline — API keys, connection tests, and per-service enable/disable toggles.</summary>
public partial class SettingsViewModel : PelvaZo.Presentation.ViewModels.SettingsViewModelBase
{
    // ── Snapshot for dirty tracking ────────────────────────────────────────────
    private Snapshot _snapshot;



    /// <summary>
    /// CommunityToolkit generates a public PascalCase property, such as AutoAcceptEnabled, for each
    /// of these fields, and that property raises change notification; the view binds to the
    /// generated property, not to the field.
    /// </summary>
    [ObservableProperty] private bool autoAcceptEnabled;
    [ObservableProperty] private bool writeEnrichedMetadataToFiles;
    [ObservableProperty] private bool downloadArtworkFromExternalSources;
    [ObservableProperty] private bool syncArtworkToMusicFolders;
    [ObservableProperty] private bool syncArtworkToNfoFiles;
    /// <summary>
    /// Recomputed on every read. The endpoint check is ordinal, so changing only the letter case of
    /// the host still counts as dirty. Every other value is put into a new Snapshot and compared
    /// with the stored one through Snapshot's != operator. Arguments are positional, so a new
    /// setting must go in the same slot as in Snapshot's declaration, or its changes will be
    /// compared against the wrong value. Settings that are not passed here never affect IsDirty.
    /// </summary>
    public bool IsDirty =>
        !string.Equals(_savedRemoteServerPublicEndpoint, RemoteServerPublicEndpoint, StringComparison.Ordinal)
        || _snapshot != new Snapshot(
            SelectedTheme, AutoAcceptEnabled, AutoEnrichOnScan, WriteEnrichedMetadataToFiles,
            DownloadArtworkFromExternalSources, SyncArtworkToMusicFolders, SyncArtworkToNfoFiles,
            NotifyOnTrackChange, NotifyOnScanComplete, NotifyOnEnrichComplete, NotifyOnError,
            MinimizeToTray, CloseToTray, ShowVisualizer, ShowWaveform, DefaultShuffle, DefaultRepeatMode,
            DefaultCrossfadeEnabled, DefaultCrossfadeDurationMs, DefaultTrackTransition, ReplayGainMode,
            SuppressDoubleClickResetPrompt, TrackActiveSongInQueue, TrackActiveSongInLibrary,
            AlwaysRevealPlayingSongInLibrary,
            EnableAiMetadataSuggestions, EnableSemanticSearch, AiMetadataSuggestMoods, AiMetadataSuggestThemes, AiMetadataSuggestInstruments,
            UseConfidenceAwareGeniusThemes, UseTransientGeniusAnnotationsForThemes,
            EnableAutomatedDatabaseBackups, AutomatedDatabaseBackupFolder, AutomatedDatabaseBackupRotationCount,
            AutomatedDatabaseBackupSchedule, AutomatedDatabaseBackupTime, AutomatedDatabaseBackupDayOfWeek, AutomatedDatabaseBackupDayOfMonth,
            EnrichmentRescanSchedule, EnrichmentRescanTime,
            OllamaBaseUrl, OllamaMetadataSuggestionModel, CopilotCliModel, AnthropicApiModel, AnthropicCliModel,
            GeminiApiModel, GeminiCliModel, OpenAiCompatibleBaseUrl, OpenAiCompatibleModel, OpenAiCompatibleProfile,
            OpenAiCompatibleDenyDataCollection,
            AiMonthlyCallCapAnthropicApi, AiMonthlyCallCapAnthropicCli, AiMonthlyCallCapCopilotCli,
            AiMonthlyCallCapOllama, AiMonthlyCallCapGeminiApi, AiMonthlyCallCapGeminiCli, AiMonthlyCallCapOpenAiCompatible,
            AiSummaryTimeoutSeconds,
            AiCallCapPeriodAnthropicApi, AiCallCapPeriodAnthropicCli, AiCallCapPeriodCopilotCli, AiCallCapPeriodOllama,
            AiCallCapPeriodGeminiApi, AiCallCapPeriodGeminiCli, AiCallCapPeriodOpenAiCompatible,
            AiRpmCapAnthropicApi, AiRpmCapAnthropicCli, AiRpmCapCopilotCli, AiRpmCapOllama,
            AiRpmCapGeminiApi, AiRpmCapGeminiCli, AiRpmCapOpenAiCompatible,
            AiDailyTokenCapAnthropicApi, AiDailyTokenCapAnthropicCli, AiDailyTokenCapCopilotCli,
            AiDailyTokenCapOllama, AiDailyTokenCapGeminiApi, AiDailyTokenCapGeminiCli, AiDailyTokenCapOpenAiCompatible,
            MusicBrainzEnabled,
            AcousticBrainzEnabled, LastFmEnabled,
            GeniusEnabled, DiscogsEnabled, AcoustIdEnabled, TheAudioDbEnabled,
            SelectedOutputDeviceId, AudioOutputExclusive, AudioOutputChannels, AudioBufferLatencyMs,
            AudioBufferCount, VolumeNormalizationEnabled,
            EnableLastFmScrobbling,
            FavoritesAutoExportEnabled, FavoritesAutoExportPath, FavoritesExportUseRelativePaths,
            ForcedOfflineMode,
            AiProcessingScheduleMode, AiProcessingWindowStart, AiProcessingWindowEnd,
            AiBatchSize, AiBatchInterBatchDelayMs, AiMaxConcurrency);

    /// <summary>
    /// Fixed Ollama model identifier held as a constant; only the literal string is defined here.
    /// </summary>
    private const string DefaultOllamaMetadataModel = "llama3.1:8b";
    /// <summary>
    /// Credential resource names: the Last.fm, Genius, Discogs, AcoustId and TheAudioDb keys share
    /// the "MusicPlayer:" prefix, while the AI provider keys use "PelvaZo:". Renaming one of these
    /// strings stops it from matching any value stored under the old name.
    /// </summary>
    private const string LastFmResource = "MusicPlayer:LastFm";
    private const string GeniusResource = "MusicPlayer:Genius";
    private const string DiscogsResource = "MusicPlayer:Discogs";
    private const string AcoustIdResource = "MusicPlayer:AcoustId";
    private const string TheAudioDbResource = "MusicPlayer:TheAudioDb";
    private const string AnthropicResource = "PelvaZo:AnthropicApiKey";
    private const string GeminiResource = "PelvaZo:GeminiApiKey";
    private const string OpenAiCompatibleResource = "PelvaZo:OpenAiCompatibleApiKey";
    /// <summary>
    /// A single shared user-name string sits beside the resource constants above.
    /// </summary>
    private const string CredentialUser = "apikey";

    /// <summary>Reverts the live theme preview to the theme committed when the window opened.</summary>
    public void RevertTheme() => _themeService.ApplyTheme(_originalTheme);

    /// <summary>Fired after a successful save so the shell can close the modal.</summary>
    public event EventHandler? Saved;

    /// <summary>Fired when the user cancels so the shell can close the modal.</summary>
    public event EventHandler? Cancelled;

    /// <summary>
    /// Nullable, so no device id is a valid state rather than an empty string.
    /// </summary>
    [ObservableProperty] private string? selectedOutputDeviceId;
    [ObservableProperty] private int audioOutputChannels;

    /// <summary>
    /// Readonly, so each service is fixed once the constructor finishes and cannot be swapped while
    /// the screen is open.
    /// </summary>
    private readonly PelvaZo.Domain.Interfaces.IBackgroundTaskCoordinator _backgroundTasks;
    private readonly IApiCredentialProvider _credentials;
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<SettingsViewModel> _logger;
    private readonly IThemeService _themeService;
    private readonly IMetadataEnrichmentService _enrichmentService;
    private readonly IPendingEnrichmentBulkAcceptanceService _pendingEnrichmentBulkAcceptanceService;
    private readonly IAiMetadataSuggestionQueueService _aiMetadataSuggestionQueue;
    private readonly ISimilarityWarmupService _warmupService;
    private readonly ITagNormalizationService _tagNormalizationService;
    private readonly IConfirmationDialogService _confirmationDialogService;
    private readonly INotificationService _notificationService;
    private readonly AudioOutputSettings _audioOutputSettings;
    private readonly INAudioOutputDeviceProvider _audioOutputDeviceProvider;
    private readonly ISpotifyConnectorService _spotifyConnector;
    private readonly IAiUsageCapService _capService;
    private readonly GeminiCliProcessHost _geminiCliHost;
    private readonly IConnectivityService _connectivityService;
    private readonly CloudCliProcessRunner _cloudCliProcessRunner;

    /// <summary>
    /// Separate connected and connecting flags let the view show an in-progress state that is
    /// distinct from success.
    /// </summary>
    [ObservableProperty] private bool isSpotifyConnected;
    [ObservableProperty] private bool isSpotifyConnecting;

    /// <summary>
    /// Uses the "PelvaZo:" prefix like the AI key resources, not the "MusicPlayer:" prefix of the
    /// metadata service keys.
    /// </summary>
    private const string SpotifyClientIdResource = "PelvaZo:SpotifyClientId";


    /// <summary>
    /// Last.fm uses three resource names: the API key above, plus this shared secret and the
    /// session key, all under "MusicPlayer:".
    /// </summary>
    private const string LastFmSharedSecretResource = "MusicPlayer:LastFmSharedSecret";
    private const string LastFmSessionKeyResource = "MusicPlayer:LastFmSessionKey";

    private readonly ILastFmScrobblingService _lastFmScrobbling;
    private readonly ILastFmAccountSessionService _lastFmAccounts;

    /// <summary>
    /// The fields with an underscore prefix below still generate CanAssignLastFmPlays,
    /// HasUnassignedLastFmPlays and LastFmAuthorizationPending, because the toolkit strips a
    /// leading underscore when naming the property.
    /// </summary>
    [ObservableProperty] private bool enableLastFmScrobbling;
    [ObservableProperty] private bool isLastFmAuthenticated;
    [ObservableProperty] private bool isLastFmAuthenticating;
    [ObservableProperty] private bool _canAssignLastFmPlays;
    [ObservableProperty] private bool _hasUnassignedLastFmPlays;
    [ObservableProperty] private bool _lastFmAuthorizationPending;

    /// <summary>
    /// Nullable path; the export toggle and the path are separate fields, so the toggle can be on
    /// while the path is still null.
    /// </summary>
    [ObservableProperty] private bool favoritesAutoExportEnabled;
    [ObservableProperty] private string? favoritesAutoExportPath;
    [ObservableProperty] private bool favoritesExportUseRelativePaths;

    /// <summary>
    /// This flag is part of the dirty snapshot, so toggling it alone enables saving.
    /// </summary>
    [ObservableProperty] private bool forcedOfflineMode;

    /// <summary>
    /// RemoteServerTokenRevealed only changes how the token is displayed through
    /// RemoteServerTokenDisplay; it does not change the stored token.
    /// </summary>
    [ObservableProperty] private bool remoteServerEnabled;
    [ObservableProperty] private bool remoteServerTokenRevealed;
    [ObservableProperty] private bool remoteServerTrustForwardedHeaders;

    /// <summary>
    /// Built fresh on every read from SpotifyOAuthPort by the listener's static helper, so it
    /// always reflects the current port value.
    /// </summary>
    public string SpotifyRedirectUri =>
        PelvaZo.Services.Connectors.SpotifyAuthListener.BuildRedirectUri(SpotifyOAuthPort);

    // ── Remote Server (Admin / Mobile Sync) ──────────────────────────────────

    private readonly RemoteServerController _remoteServerController;
    /// <summary>
    /// These collaborators handle the remote server's token storage, token creation, certificate
    /// provisioning and certificate password storage.
    /// </summary>
    private readonly ISecureTokenStore _remoteTokenStore;
    private readonly ITokenService _tokenService;
    private readonly CertificateProvisioner _certificateProvisioner;
    private readonly ICertificatePasswordStore _certificatePasswordStore;

    /// <summary>True when the Server Identity TLS mode is set to User-supplied PFX ("UserCert").</summary>
    public bool IsRemoteServerUserCertMode => string.Equals(RemoteServerTlsMode, "UserCert", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when a cert fingerprint is available to copy (Auto-generated active).</summary>
    public bool HasCertFingerprint => !string.IsNullOrEmpty(RemoteServerCertFingerprint);

    /// <summary>
    /// The loading flag and the selected row are separate, so a selection can remain while the
    /// device list reloads.
    /// </summary>
    [ObservableProperty] private bool isLoadingDevices;
    [ObservableProperty] private PelvaZo.Presentation.ViewModels.DeviceRowViewModel? selectedDevice;

    /// <summary>
    /// When hidden, any non-empty token shows as exactly 24 bullets, so a 40-character token and an
    /// 8-character token look the same. An empty or null token shows nothing, and when revealed the
    /// raw value is returned.
    /// </summary>
    public string RemoteServerTokenDisplay => RemoteServerTokenRevealed
        ? RemoteServerToken
        : (string.IsNullOrEmpty(RemoteServerToken) ? string.Empty : new string('•', 24));


    /// <summary>
    /// Observable busy flag that the view can bind to while a save is running.
    /// </summary>
    [ObservableProperty] private bool isSaving;

    [ObservableProperty] private bool enableAiMetadataSuggestions;
    [ObservableProperty] private bool enableSemanticSearch;
    [ObservableProperty] private bool enableListeningHistoryLearning;
    [ObservableProperty] private bool enableAutomatedDatabaseBackups;
    [ObservableProperty] private int automatedDatabaseBackupDayOfWeek;
    [ObservableProperty] private bool isRefreshingTagMappings;
    [ObservableProperty] private bool isRefreshingTagSuggestions;
    [ObservableProperty] private bool isApplyingTagNormalization;
    /// <summary>
    /// This flag is part of the dirty snapshot, together with the OpenAI-compatible URL, model and
    /// profile.
    /// </summary>
    [ObservableProperty] private bool openAiCompatibleDenyDataCollection;

    /// <summary>
    /// Case-insensitive match, so "Weekly" or "WEEKLY" also count. Any other schedule, such as
    /// "daily", leaves both this flag and IsAutomatedBackupMonthly false.
    /// </summary>
    public bool IsAutomatedBackupWeekly => string.Equals(AutomatedDatabaseBackupSchedule, "weekly", StringComparison.OrdinalIgnoreCase);

    public bool IsAutomatedBackupMonthly => string.Equals(AutomatedDatabaseBackupSchedule, "monthly", StringComparison.OrdinalIgnoreCase);

    // ── AI summary & mood extraction ───────────────────────────────────────────

    public bool IsAfterHoursModeSelected => AiProcessingScheduleMode == "after-hours";

    /// <summary>
    /// These provider flags and the after-hours flag use ordinal, case-sensitive ==, unlike the
    /// backup schedule checks, so "Ollama" does not select Ollama. The literals are distinct, so at
    /// most one provider flag is true at a time.
    /// </summary>
    public bool IsOllamaSelected => SemanticTagProvider == "ollama";
    public bool IsAnthropicSelected => SemanticTagProvider == "anthropic";
    public bool IsAnthropicCliSelected => SemanticTagProvider == "anthropic-cli";
    public bool IsCopilotCliSelected => SemanticTagProvider == "copilot-cli";
    public bool IsGeminiSelected => SemanticTagProvider == "gemini";
    public bool IsGeminiCliSelected => SemanticTagProvider == "gemini-cli";
    public bool IsOpenAiCompatibleSelected => SemanticTagProvider == "openai-compatible";

    /// <summary>
    /// Each provider has its own monthly call cap, Rpm cap and daily token cap in the three groups
    /// below, and all 21 values are passed into the dirty snapshot.
    /// </summary>
    [ObservableProperty] private int aiMonthlyCallCapAnthropicApi;
    [ObservableProperty] private int aiMonthlyCallCapAnthropicCli;
    [ObservableProperty] private int aiMonthlyCallCapCopilotCli;
    [ObservableProperty] private int aiMonthlyCallCapOllama;
    [ObservableProperty] private int aiMonthlyCallCapGeminiApi;
    [ObservableProperty] private int aiMonthlyCallCapGeminiCli;
    [ObservableProperty] private int aiMonthlyCallCapOpenAiCompatible;

    [ObservableProperty] private int aiRpmCapAnthropicApi;
    [ObservableProperty] private int aiRpmCapAnthropicCli;
    [ObservableProperty] private int aiRpmCapCopilotCli;
    [ObservableProperty] private int aiRpmCapOllama;
    [ObservableProperty] private int aiRpmCapGeminiApi;
    [ObservableProperty] private int aiRpmCapGeminiCli;
    [ObservableProperty] private int aiRpmCapOpenAiCompatible;

    [ObservableProperty] private int aiDailyTokenCapAnthropicApi;
    [ObservableProperty] private int aiDailyTokenCapAnthropicCli;
    [ObservableProperty] private int aiDailyTokenCapCopilotCli;
    [ObservableProperty] private int aiDailyTokenCapOllama;
    [ObservableProperty] private int aiDailyTokenCapGeminiApi;
    [ObservableProperty] private int aiDailyTokenCapGeminiCli;
    [ObservableProperty] private int aiDailyTokenCapOpenAiCompatible;

    /// <summary>
    /// Nullable and not readonly, so they can be assigned after construction and stay null until
    /// then.
    /// </summary>
    private PelvaZo.Domain.Interfaces.IFavoritesExportCoordinator? _favoritesCoordinator;
    private PelvaZo.Domain.Interfaces.IFileDialogService? _favoritesFileDialogs;

    /// <summary>True when the shell is in local (embedded) mode.</summary>
    public bool IsLocalMode { get; }

    /// <summary>True when the shell is in remote (headless sidecar) mode.</summary>
    public bool IsRemoteMode => !IsLocalMode;

    /// <summary>
    /// Observable flag that the view can bind to while enriched metadata is being written to files.
    /// </summary>
    [ObservableProperty] private bool isWritingToFiles;

    /// <summary>
    /// Reads the static SimilarityFeatures switch on each get, so the value is shared by every
    /// instance and is not a per-screen setting.
    /// </summary>
    public bool IsToneEnabled => PelvaZo.Domain.Models.SimilarityFeatures.IsToneEnabled;

    // ── AI & Enrichment sections ───────────────────────────────────────────────

    [ObservableProperty] private bool isWarmupRunning;

    // ── Tag normalization rules ────────────────────────────────────────────────

    [ObservableProperty] private TagNormalizationMappingItem? selectedTagNormalizationMapping;
    /// <summary>
    /// Only the selection is stored; CanAcceptSelectedTagNormalizationSuggestion below is derived
    /// from it on each read.
    /// </summary>
    [ObservableProperty] private TagNormalizationSuggestionItem? selectedTagNormalizationSuggestion;

    /// <summary>Tag types supported by the tag normalization service.</summary>
    public IReadOnlyList<string> AvailableNormalizationTagTypes => _tagNormalizationService.SupportedTagTypes;

    /// <summary>True only for a user-owned (non built-in) mapping — the only kind the Delete button acts on.</summary>
    public bool CanRemoveSelectedTagNormalization => SelectedTagNormalizationMapping is { IsBuiltIn: false };

    /// <summary>True only when the Suggestions grid has a selected row (single-select → a selection means exactly one). Gates the Accept button's IsEnabled binding so it disables instead of relying on the handler's guard.</summary>
    public bool CanAcceptSelectedTagNormalizationSuggestion => SelectedTagNormalizationSuggestion is not null;
}
