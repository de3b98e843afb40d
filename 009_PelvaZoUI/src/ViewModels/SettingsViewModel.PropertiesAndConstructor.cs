/*
 * Holds the bindable state of the settings screen and wires up its services. Each private field
 * marked [ObservableProperty] is turned by the CommunityToolkit source generator into a public
 * property that raises PropertyChanged; the field's initializer is the value the UI shows until
 * something assigns a new one. The plain get/set string properties for keys and tokens raise no
 * notification, so setting them from code does not refresh bindings. Fixed option lists feed the
 * pickers. The constructor stores the injected services, sets playback and local-mode state,
 * builds the favorites-export child view model, and subscribes to warmup events last.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Data;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using PelvaZo.UI.Services;
using PelvaZo.Playback.NAudio;
using Velopack;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Remote.Server;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Remote.Server.Tls;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using PelvaZo.Presentation;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Plain field with no generated property, so changing it raises no notification; it starts
    /// equal to the default of selectedTheme.
    /// </summary>
    private string _originalTheme = "dark";

    /// <summary>
    /// Generates SelectedTheme; "dark" is also the starting value of _originalTheme, so the two
    /// agree until one of them is assigned.
    /// </summary>
    [ObservableProperty]
    private string selectedTheme = "dark";

    [ObservableProperty]
    private bool autoEnrichOnScan = true;

    [ObservableProperty]
    private string writeToFilesStatus = string.Empty;

    [ObservableProperty]
    private bool aiMetadataSuggestMoods = true;

    [ObservableProperty]
    private bool aiMetadataSuggestThemes = true;

    [ObservableProperty]
    private bool aiMetadataSuggestInstruments = true;

    [ObservableProperty]
    private bool useConfidenceAwareGeniusThemes = true;

    [ObservableProperty]
    private bool useTransientGeniusAnnotationsForThemes = true;

    [ObservableProperty]
    private string automatedDatabaseBackupFolder = string.Empty;

    /// <summary>
    /// Defaults for backup rotation: keep 7 copies on a "weekly" schedule at "02:00", with
    /// day-of-month 1, which lies inside AvailableBackupDaysOfMonth.
    /// </summary>
    [ObservableProperty]
    private int automatedDatabaseBackupRotationCount = 7;

    [ObservableProperty]
    private string automatedDatabaseBackupSchedule = "weekly";

    [ObservableProperty]
    private string automatedDatabaseBackupTime = "02:00";

    [ObservableProperty]
    private int automatedDatabaseBackupDayOfMonth = 1;

    /// <summary>
    /// Shown as-is until a real last-run value is assigned; the same "Never" default is used for
    /// the enrichment rescan and the similarity warmup.
    /// </summary>
    [ObservableProperty]
    private string automatedDatabaseBackupLastRun = "Never";

    [ObservableProperty]
    private string enrichmentRescanSchedule = "manual";

    [ObservableProperty]
    private string enrichmentRescanTime = "03:00";

    [ObservableProperty]
    private string enrichmentRescanLastRun = "Never";
    /// <summary>
    /// Plain field with no change notification; it starts empty, matching the default of
    /// remoteServerPublicEndpoint.
    /// </summary>
    private string _savedRemoteServerPublicEndpoint = string.Empty;

    /// <summary>
    /// Because this is a generated property, assigning a whole new collection raises
    /// PropertyChanged, unlike Devices, which is get-only and can only be changed in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AudioDeviceItem> availableOutputDevices = [];

    [ObservableProperty]
    private bool musicBrainzEnabled = true;

    [ObservableProperty]
    private bool acousticBrainzEnabled = true;

    [ObservableProperty]
    private bool lastFmEnabled = true;

    [ObservableProperty]
    private bool geniusEnabled = true;

    [ObservableProperty]
    private bool discogsEnabled = true;

    [ObservableProperty]
    private bool acoustIdEnabled = true;

    [ObservableProperty]
    private bool theAudioDbEnabled = true;

    /// <summary>
    /// Credential properties like this one are plain auto-properties: a value assigned in code is
    /// not pushed to the view, because no PropertyChanged is raised.
    /// </summary>
    public string LastFmApiKey { get; set; } = string.Empty;

    public string GeniusToken { get; set; } = string.Empty;

    public string DiscogsToken { get; set; } = string.Empty;

    public string AcoustIdApiKey { get; set; } = string.Empty;

    public string TheAudioDbApiKey { get; set; } = string.Empty;

    [ObservableProperty]
    private string lastFmKeyStatus = string.Empty;

    [ObservableProperty]
    private string geniusKeyStatus = string.Empty;

    [ObservableProperty]
    private string discogsKeyStatus = string.Empty;

    [ObservableProperty]
    private string acoustIdKeyStatus = string.Empty;

    [ObservableProperty]
    private string theAudioDbKeyStatus = string.Empty;

    [ObservableProperty]
    private string lastFmTestResult = string.Empty;

    [ObservableProperty]
    private string geniusTestResult = string.Empty;

    [ObservableProperty]
    private string discogsTestResult = string.Empty;

    [ObservableProperty]
    private string acoustIdTestResult = string.Empty;

    [ObservableProperty]
    private string theAudioDbTestResult = string.Empty;

    public string SpotifyClientId { get; set; } = string.Empty;

    [ObservableProperty]
    private string spotifyClientIdStatus = string.Empty;

    [ObservableProperty]
    private string spotifyConnectionStatus = "Not configured";

    /// <summary>
    /// Besides SpotifyOAuthPort, a change here also raises PropertyChanged for SpotifyRedirectUri,
    /// so anything bound to that property reads it again; changing the port from 8182 to 8183 sends
    /// both notifications.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpotifyRedirectUri))]
    private int spotifyOAuthPort = 8182;

    [ObservableProperty]
    private string lastFmScrobblingStatus = "Not connected";

    [ObservableProperty]
    private string lastFmSharedSecretStatus = string.Empty;

    public string LastFmSharedSecret { get; set; } = string.Empty;

    /// <summary>
    /// Starts at "Loopback", which is the first entry in RemoteServerBindModeOptions, with port
    /// 5734 and mDNS advertising on.
    /// </summary>
    [ObservableProperty]
    private string remoteServerBindMode = "Loopback";

    [ObservableProperty]
    private int remoteServerPort = 5734;

    [ObservableProperty]
    private bool remoteServerAdvertiseMdns = true;

    [ObservableProperty]
    private string remoteServerToken = string.Empty;

    [ObservableProperty]
    private string remoteServerStatus = string.Empty;

    /// <summary>
    /// Fixed array exposed as IReadOnlyList; the bind-mode picker offers only these two values.
    /// </summary>
    public IReadOnlyList<string> RemoteServerBindModeOptions { get; } = new[] { "Loopback", "Lan" };

    /// <summary>
    /// Starts at "SelfSigned", which is one of the three values in RemoteServerTlsModeOptions.
    /// </summary>
    [ObservableProperty]
    private string remoteServerTlsMode = "SelfSigned";

    [ObservableProperty]
    private string remoteServerCertFingerprint = string.Empty;

    [ObservableProperty]
    private string remoteServerUserCertPath = string.Empty;

    [ObservableProperty]
    private string remoteServerUserCertPassword = string.Empty;

    [ObservableProperty]
    private string remoteServerForwardedHeadersKnownNetworks = string.Empty;

    [ObservableProperty]
    private string remoteServerPublicEndpoint = string.Empty;

    public IReadOnlyList<string> RemoteServerTlsModeOptions { get; } = new[] { "None", "SelfSigned", "UserCert" };

    /// <summary>
    /// Get-only collection: the view binds to this single instance, so rows must be added to or
    /// removed from it rather than the whole collection being replaced.
    /// </summary>
    public ObservableCollection<DeviceRowViewModel> Devices { get; } = new();

    [ObservableProperty]
    private string devicesStatus = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string tagNormalizationStatus = string.Empty;

    /// <summary>
    /// Starts at "none"; the provider-specific URLs, models and profiles below keep their own
    /// defaults whatever provider is chosen.
    /// </summary>
    [ObservableProperty]
    private string semanticTagProvider = "none";

    [ObservableProperty]
    private string ollamaBaseUrl = "http://localhost:11434";

    [ObservableProperty]
    private string ollamaMetadataSuggestionModel = "llama3.1:8b";

    [ObservableProperty]
    private string anthropicKeyStatus = string.Empty;

    [ObservableProperty]
    private string geminiKeyStatus = string.Empty;

    [ObservableProperty]
    private string ollamaTestResult = string.Empty;

    [ObservableProperty]
    private string anthropicTestResult = string.Empty;

    [ObservableProperty]
    private string anthropicCliTestResult = string.Empty;

    [ObservableProperty]
    private string copilotCliTestResult = string.Empty;

    [ObservableProperty]
    private string geminiTestResult = string.Empty;

    [ObservableProperty]
    private string geminiCliTestResult = string.Empty;

    [ObservableProperty]
    private string copilotCliModel = "claude-haiku-4.5";

    [ObservableProperty]
    private string anthropicApiModel = "claude-haiku-4-5-20251001";

    [ObservableProperty]
    private string anthropicCliModel = string.Empty;

    [ObservableProperty]
    private string geminiApiModel = "gemini-2.0-flash";

    [ObservableProperty]
    private string geminiCliModel = string.Empty;

    [ObservableProperty]
    private string openAiCompatibleBaseUrl = "http://localhost:1234/v1";

    [ObservableProperty]
    private string openAiCompatibleModel = "gpt-4o-mini";

    [ObservableProperty]
    private string openAiCompatibleProfile = "auto";

    [ObservableProperty]
    private string openAiCompatibleKeyStatus = string.Empty;

    [ObservableProperty]
    private string openAiCompatibleTestResult = string.Empty;

    /// <summary>
    /// Each AI provider has its own cap period, and all seven start at "monthly".
    /// </summary>
    [ObservableProperty]
    private string aiCallCapPeriodAnthropicApi = "monthly";

    [ObservableProperty]
    private string aiCallCapPeriodAnthropicCli = "monthly";

    [ObservableProperty]
    private string aiCallCapPeriodCopilotCli = "monthly";

    [ObservableProperty]
    private string aiCallCapPeriodOllama = "monthly";

    [ObservableProperty]
    private string aiCallCapPeriodGeminiApi = "monthly";

    [ObservableProperty]
    private string aiCallCapPeriodGeminiCli = "monthly";

    [ObservableProperty]
    private string aiCallCapPeriodOpenAiCompatible = "monthly";

    /// <summary>
    /// Per-provider usage summaries start empty, so nothing is shown until a value is assigned.
    /// </summary>
    [ObservableProperty]
    private string aiUsageSummaryAnthropicApi = string.Empty;

    [ObservableProperty]
    private string aiUsageSummaryAnthropicCli = string.Empty;

    [ObservableProperty]
    private string aiUsageSummaryCopilotCli = string.Empty;

    [ObservableProperty]
    private string aiUsageSummaryOllama = string.Empty;

    [ObservableProperty]
    private string aiUsageSummaryGeminiApi = string.Empty;

    [ObservableProperty]
    private string aiUsageSummaryGeminiCli = string.Empty;

    [ObservableProperty]
    private string aiUsageSummaryOpenAiCompatible = string.Empty;

    [ObservableProperty]
    private int aiSummaryTimeoutSeconds = 30;

    /// <summary>
    /// The default window runs from "22:00" to "06:00", so its end time is earlier than its start
    /// time.
    /// </summary>
    [ObservableProperty]
    private string aiProcessingScheduleMode = "continuous";

    [ObservableProperty]
    private string aiProcessingWindowStart = "22:00";

    [ObservableProperty]
    private string aiProcessingWindowEnd = "06:00";

    /// <summary>
    /// Defaults of 25 items per batch, a 1000 ms (one second) pause between batches, and at most 3
    /// concurrent calls.
    /// </summary>
    [ObservableProperty]
    private int aiBatchSize = 25;

    [ObservableProperty]
    private int aiBatchInterBatchDelayMs = 1000;

    [ObservableProperty]
    private int aiMaxConcurrency = 3;

    [ObservableProperty]
    private string similarityComputationSchedule = "weekly";

    [ObservableProperty]
    private string similarityComputationTime = "02:00";

    [ObservableProperty]
    private string warmupStatus = "Idle";

    [ObservableProperty]
    private string lastWarmupTime = "Never";

    /// <summary>
    /// Generated collection properties, so replacing either collection raises PropertyChanged; the
    /// tag type picker starts on "genre".
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TagNormalizationMappingItem> tagNormalizationMappings = new();

    [ObservableProperty]
    private ObservableCollection<TagNormalizationSuggestionItem> tagNormalizationSuggestions = new();

    [ObservableProperty]
    private string selectedNormalizationTagType = "genre";

    [ObservableProperty]
    private string normalizationRawValue = string.Empty;

    [ObservableProperty]
    private string normalizationCanonicalValue = string.Empty;

    /// <summary>
    /// Ten similarity weights; their defaults are 0.15, 0.13, 0.11 and 0.11 plus six values of 0.1,
    /// which add up to 1.10.
    /// </summary>
    [ObservableProperty]
    private double similarityWeightGenre = 0.15;

    [ObservableProperty]
    private double similarityWeightMood = 0.13;

    [ObservableProperty]
    private double similarityWeightTempo = 0.11;

    [ObservableProperty]
    private double similarityWeightTone = 0.1;

    [ObservableProperty]
    private double similarityWeightInstrumentation = 0.1;

    [ObservableProperty]
    private double similarityWeightVocalStyle = 0.1;

    [ObservableProperty]
    private double similarityWeightLyricalThemes = 0.1;

    [ObservableProperty]
    private double similarityWeightProductionStyle = 0.1;

    [ObservableProperty]
    private double similarityWeightEra = 0.11;

    [ObservableProperty]
    private double similarityWeightSubgenre = 0.1;

    public string AnthropicApiKey { get; set; } = string.Empty;

    public string GeminiApiKey { get; set; } = string.Empty;

    public string OpenAiCompatibleApiKey { get; set; } = string.Empty;

    /// <summary>
    /// The "auto" entry matches the default of openAiCompatibleProfile.
    /// </summary>
    public IReadOnlyList<string> AvailableOpenAiCompatibleProfiles { get; } = ["auto", "openrouter", "generic"];

    /// <summary>
    /// An ObservableCollection rather than a read-only list, so entries can be added at runtime and
    /// the picker updates; the default model "llama3.1:8b" is its first entry.
    /// </summary>
    public ObservableCollection<string> AvailableOllamaMetadataModels { get; } =
        new() { "llama3.1:8b", "gemma3:12b", "qwen3:14b" };

    /// <summary>
    /// Numbers 0 through 6 start at Sunday, the same order as the values of System.DayOfWeek.
    /// </summary>
    public IReadOnlyList<BackupDayOption> AvailableBackupDaysOfWeek { get; } =
    [
        new BackupDayOption(0, "Sunday"),
        new BackupDayOption(1, "Monday"),
        new BackupDayOption(2, "Tuesday"),
        new BackupDayOption(3, "Wednesday"),
        new BackupDayOption(4, "Thursday"),
        new BackupDayOption(5, "Friday"),
        new BackupDayOption(6, "Saturday")
    ];

    /// <summary>
    /// Enumerable.Range(1, 28) gives the days 1 through 28, so every choice exists in every month,
    /// including February.
    /// </summary>
    public IReadOnlyList<int> AvailableBackupDaysOfMonth { get; } = Enumerable.Range(1, 28).ToArray();

    /// <summary>
    /// The toolkit strips the leading underscore, so this field generates a property named
    /// LastFmDeliveryStatus; the next field generates LastFmQueueStatus.
    /// </summary>
    [ObservableProperty]
    private string _lastFmDeliveryStatus = "";

    [ObservableProperty]
    private string _lastFmQueueStatus = "";

    /// <summary>
    /// Services after certificatePasswordStore are optional and default to null, so a container or
    /// a test can leave them out; each one is stored or passed on as received unless a fallback is
    /// given below.
    /// </summary>
    public SettingsViewModel(
        IApiCredentialProvider credentials,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IHttpClientFactory httpClientFactory,
        ILogger<SettingsViewModel> logger,
        IThemeService themeService,
        IMetadataEnrichmentService enrichmentService,
        IPendingEnrichmentBulkAcceptanceService pendingEnrichmentBulkAcceptanceService,
        IAiMetadataSuggestionQueueService aiMetadataSuggestionQueue,
        ISimilarityWarmupService warmupService,
        ITagNormalizationService tagNormalizationService,
        IConfirmationDialogService confirmationDialogService,
        INotificationService notificationService,
        AudioOutputSettings audioOutputSettings,
        INAudioOutputDeviceProvider audioOutputDeviceProvider,
        ISpotifyConnectorService spotifyConnector,
        IAiUsageCapService capService,
        GeminiCliProcessHost geminiCliHost,
        IConnectivityService connectivityService,
        CloudCliProcessRunner cloudCliProcessRunner,
        RemoteServerController remoteServerController,
        ISecureTokenStore remoteTokenStore,
        ITokenService tokenService,
        CertificateProvisioner certificateProvisioner,
        ICertificatePasswordStore certificatePasswordStore,
        IRemoteModeGate? remoteModeGate = null,
        IAudioPlayer? audioPlayer = null,
        ILastFmAccountSessionService? lastFmAccounts = null,
        ILastFmScrobblingService? lastFmScrobbling = null,
        IFavoritesExportCoordinator? favoritesCoordinator = null,
        IUiDispatcher? favoritesDispatcher = null,
        IFileDialogService? favoritesFileDialogs = null,
        IBackgroundTaskCoordinator? backgroundTasks = null)
    {
        _backgroundTasks = backgroundTasks!;
        _credentials = credentials;
        _contextFactory = contextFactory;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _themeService = themeService;
        _enrichmentService = enrichmentService;
        _pendingEnrichmentBulkAcceptanceService = pendingEnrichmentBulkAcceptanceService;
        _aiMetadataSuggestionQueue = aiMetadataSuggestionQueue;
        _warmupService = warmupService;
        _tagNormalizationService = tagNormalizationService;
        _confirmationDialogService = confirmationDialogService;
        _notificationService = notificationService;
        _audioOutputSettings = audioOutputSettings;
        _audioOutputDeviceProvider = audioOutputDeviceProvider;
        _spotifyConnector = spotifyConnector;
        _capService = capService;
        _geminiCliHost = geminiCliHost;
        _connectivityService = connectivityService;
        _cloudCliProcessRunner = cloudCliProcessRunner;
        _remoteServerController = remoteServerController;
        _remoteTokenStore = remoteTokenStore;
        _tokenService = tokenService;
        _certificateProvisioner = certificateProvisioner;
        _certificatePasswordStore = certificatePasswordStore;
        // Both Last.fm services are optional constructor parameters, so these fields can hold
        // null.
        _lastFmAccounts = lastFmAccounts;
        _lastFmScrobbling = lastFmScrobbling;

        // Receives the audio player exactly as injected, which may be null because the parameter
        // is optional.
        InitializePlaybackCapabilities(audioPlayer);

        // Local mode is on when no gate was supplied or the gate reports it is not remote: a null
        // gate gives true, and a gate with IsRemote set to true gives false.
        IsLocalMode = remoteModeGate is null || !remoteModeGate.IsRemote;

        _favoritesCoordinator = favoritesCoordinator;
        // When no file dialog service is injected, a new WindowsFileDialogService is created and
        // used instead.
        _favoritesFileDialogs = favoritesFileDialogs ?? new WindowsFileDialogService();

        // The child view model gets the same coordinator and gate that were passed in (either may
        // be null); a missing dispatcher is replaced with a new WpfUiDispatcher.
        FavoritesExport = new FavoritesExportSettingsViewModel(
            favoritesCoordinator,
            favoritesDispatcher ?? new WpfUiDispatcher(),
            remoteModeGate);

        // Subscribing comes last so that every field is already assigned when a handler first
        // runs; as long as these subscriptions exist, the warmup service holds a reference to this
        // view model.
        _warmupService.PairCompleted += OnWarmupPairCompleted;
        _warmupService.WarmupCompleted += OnWarmupCompleted;
    }

}
