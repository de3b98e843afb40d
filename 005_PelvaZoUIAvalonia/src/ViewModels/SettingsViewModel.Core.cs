/*
 * The settings view model holds the screen's services and every editable setting, and writes the
 * settings back to storage. SaveSettingsAsync first validates the public pairing endpoint, stores
 * only typed secrets in the credential store, copies each property onto the first UserPreferences
 * row through ApplyTo, upserts the metadata-source rows, and then re-captures the Snapshot that
 * IsDirty compares against. The remote-server helpers format the listen address, certificate
 * fingerprint, token and paired-device list, and each returns early when its optional service is
 * absent. Last.fm account commands run through RunLastFmAsync, which raises IsLastFmAuthenticating
 * and shows any exception as the status text. Database restore copies a chosen backup over the
 * live file after the user confirms.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Scrobbling;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Server;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Remote.Server.Tls;
using PelvaZo.Services;
using PelvaZo.Services.Maintenance;
using PelvaZo.UI.Avalonia.Views;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// The settings screen's services, the settings its pieces read and set that none of them
/// declares, and the helpers they call. The remote-server services are optional: without them
/// the server's token, certificate and devices stay empty.
/// </summary>
public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Seeds OllamaModelOptions, so the model list always starts with this one entry;
    /// EnsureOllamaMetadataModelVisible appends any other saved name after it.
    /// </summary>
    private const string DefaultOllamaMetadataModel = "llama3.1:8b";
    // Credential-store resource names; the enrichers and the Last.fm account read the same ones.
    private const string LastFmResource = "MusicPlayer:LastFm";
    private const string LastFmSharedSecretResource = "MusicPlayer:LastFmSharedSecret";
    private const string GeniusResource = "MusicPlayer:Genius";
    private const string DiscogsResource = "MusicPlayer:Discogs";
    private const string AcoustIdResource = "MusicPlayer:AcoustId";
    private const string TheAudioDbResource = "MusicPlayer:TheAudioDb";
    /// <summary>
    /// The AI provider keys use a different prefix from the metadata services' keys, but the save
    /// loop stores both kinds the same way, under CredentialUser.
    /// </summary>
    private const string AnthropicResource = "PelvaZo:AnthropicApiKey";
    private const string GeminiResource = "PelvaZo:GeminiApiKey";
    private const string OpenAiCompatibleResource = "PelvaZo:OpenAiCompatibleApiKey";
    private const string SpotifyClientIdResource = "PelvaZo:SpotifyClientId";
    /// <summary>
    /// Every credential this class stores goes under this one user name; TestApiKeyAsync and the
    /// Last.fm connect step read credentials back by resource alone.
    /// </summary>
    private const string CredentialUser = "apikey";

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IApiCredentialProvider _credentials;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<SettingsViewModel> _logger;
    private readonly IThemeService _themeService;
    private readonly INotificationService _notificationService;
    private readonly IConfirmationDialogService _confirmationDialogService;
    private readonly IConnectivityService _connectivityService;
    private readonly ISimilarityWarmupService _warmupService;
    private readonly ITagNormalizationService _tagNormalizationService;
    private readonly IMetadataEnrichmentService _enrichmentService;
    private readonly ISpotifyConnectorService _spotifyConnector;
    private readonly IAiUsageCapService _capService;
    private readonly IFileDialogService _fileDialogs;
    private readonly AppStorageProfile _storageProfile;
    /// <summary>
    /// These six services are optional constructor arguments and may be null. Each method that uses
    /// one checks for null first and returns without effect. The Last.fm lambdas are the exception:
    /// they use the null-forgiving operator and rely on the check in RunLastFmAsync.
    /// </summary>
    private readonly ILastFmAccountSessionService? _lastFmAccounts;
    private readonly ILastFmScrobblingService? _lastFmScrobbling;
    private readonly ISecureTokenStore? _remoteTokenStore;
    private readonly ITokenService? _tokenService;
    private readonly CertificateProvisioner? _certificateProvisioner;
    private readonly ICertificatePasswordStore? _certificatePasswordStore;

    /// <summary>
    /// Values captured by CaptureSnapshot. IsDirty compares a fresh capture against them, and a
    /// successful save replaces them.
    /// </summary>
    private Snapshot _snapshot;
    /// <summary>
    /// The theme that RevertTheme returns to when a preview is abandoned; a successful save moves
    /// it to SelectedTheme, so a later revert keeps the saved theme.
    /// </summary>
    private string _originalTheme = "dark";
    /// <summary>
    /// Held outside the Snapshot. IsDirty compares it ordinally with the current endpoint, reading
    /// a null endpoint as empty, so null and blank count as equal.
    /// </summary>
    private string _savedRemoteServerPublicEndpoint = string.Empty;

    /// <summary>
    /// Only stores dependencies. The trailing nullable parameters default to null, so the
    /// remote-server and Last.fm services can be left out. audioPlayer goes only to
    /// InitializePlaybackCapabilities and dispatcher only to the favorites export view model;
    /// neither is kept as a field.
    /// </summary>
    public SettingsViewModel(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IApiCredentialProvider credentials,
        IHttpClientFactory httpClientFactory,
        ILogger<SettingsViewModel> logger,
        IThemeService themeService,
        INotificationService notificationService,
        IConfirmationDialogService confirmationDialogService,
        IConnectivityService connectivityService,
        ISimilarityWarmupService warmupService,
        ITagNormalizationService tagNormalizationService,
        IMetadataEnrichmentService enrichmentService,
        ISpotifyConnectorService spotifyConnector,
        IAiUsageCapService capService,
        IFileDialogService fileDialogs,
        IUiDispatcher dispatcher,
        AppStorageProfile storageProfile,
        IAudioPlayer audioPlayer,
        LibraryReconstructionService reconstructionService,
        IFavoritesExportCoordinator? favoritesCoordinator = null,
        ILastFmAccountSessionService? lastFmAccounts = null,
        ISecureTokenStore? remoteTokenStore = null,
        ITokenService? tokenService = null,
        CertificateProvisioner? certificateProvisioner = null,
        ICertificatePasswordStore? certificatePasswordStore = null,
        ILastFmScrobblingService? lastFmScrobbling = null)
    {
        _contextFactory = contextFactory;
        _credentials = credentials;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _themeService = themeService;
        _notificationService = notificationService;
        _confirmationDialogService = confirmationDialogService;
        _connectivityService = connectivityService;
        _warmupService = warmupService;
        _tagNormalizationService = tagNormalizationService;
        _enrichmentService = enrichmentService;
        _spotifyConnector = spotifyConnector;
        _capService = capService;
        _fileDialogs = fileDialogs;
        _storageProfile = storageProfile;
        ReconstructionService = reconstructionService;
        _lastFmAccounts = lastFmAccounts;
        _remoteTokenStore = remoteTokenStore;
        _tokenService = tokenService;
        _certificateProvisioner = certificateProvisioner;
        _certificatePasswordStore = certificatePasswordStore;
        _lastFmScrobbling = lastFmScrobbling;
        InitializePlaybackCapabilities(audioPlayer);
        // FavoritesExport is built even when favoritesCoordinator is null; the null is passed on
        // to the child view model as it is.
        FavoritesExport = new FavoritesExportSettingsViewModel(favoritesCoordinator, dispatcher);
    }

    /// <summary>Raised after a save, so the window can close.</summary>
    public event EventHandler? Saved;

    /// <summary>Raised when the user cancels, so the window can close.</summary>
    public event EventHandler? Cancelled;

    /// <summary>This app runs on its own library; no remote mode gate is registered.</summary>
    public bool IsLocalMode => true;

    public FavoritesExportSettingsViewModel FavoritesExport { get; }

    private LibraryReconstructionService ReconstructionService { get; }

    /// <summary>
    /// The toolkit's source generator turns each [ObservableProperty] field into a public property
    /// with a capitalised name and change notification; the code reads and sets those generated
    /// names, such as SelectedTheme.
    /// </summary>
    [ObservableProperty] private string selectedTheme = "dark";
    [ObservableProperty] private bool autoAcceptEnabled = true;
    [ObservableProperty] private bool writeEnrichedMetadataToFiles;
    [ObservableProperty] private bool downloadArtworkFromExternalSources;
    [ObservableProperty] private bool syncArtworkToMusicFolders;
    [ObservableProperty] private bool syncArtworkToNfoFiles;
    [ObservableProperty] private bool forcedOfflineMode;
    /// <summary>
    /// Not in the Snapshot and not written by ApplyTo, so changing it never marks the screen dirty.
    /// </summary>
    [ObservableProperty] private string writeToFilesStatus = string.Empty;

    // Secrets typed into the metadata tab; they are stored on save and never loaded back.
    [ObservableProperty] private string lastFmApiKey = string.Empty;
    [ObservableProperty] private string lastFmSharedSecret = string.Empty;
    [ObservableProperty] private string geniusToken = string.Empty;
    [ObservableProperty] private string discogsToken = string.Empty;
    [ObservableProperty] private string acoustIdApiKey = string.Empty;
    [ObservableProperty] private string theAudioDbApiKey = string.Empty;
    // The AI providers' keys typed into the similarity tab, stored the same way.
    [ObservableProperty] private string anthropicApiKey = string.Empty;
    [ObservableProperty] private string geminiApiKey = string.Empty;
    [ObservableProperty] private string openAiCompatibleApiKey = string.Empty;

    /// <summary>
    /// ApplyTo writes these remote-server values, but none of them is in the Snapshot, so editing
    /// only these leaves IsDirty unchanged.
    /// </summary>
    [ObservableProperty] private bool remoteServerEnabled;
    /// <summary>
    /// Compared case-insensitively with "Lan" in this class; any other value, including this
    /// default, shows and pairs on 127.0.0.1.
    /// </summary>
    [ObservableProperty] private string remoteServerBindMode = "Loopback";
    [ObservableProperty] private int remoteServerPort = 5734;
    [ObservableProperty] private bool remoteServerAdvertiseMdns = true;
    /// <summary>
    /// Holds the token unmasked; RemoteServerTokenDisplay masks it unless RemoteServerTokenRevealed
    /// is set.
    /// </summary>
    [ObservableProperty] private string remoteServerToken = string.Empty;
    [ObservableProperty] private bool remoteServerTokenRevealed;
    /// <summary>
    /// Compared case-insensitively with "None" (no TLS, http scheme) and with "UserCert"; any other
    /// value counts as TLS on.
    /// </summary>
    [ObservableProperty] private string remoteServerTlsMode = "None";
    [ObservableProperty] private string remoteServerStatus = string.Empty;

    [ObservableProperty] private int selectedSemanticProviderIndex;
    [ObservableProperty] private int selectedOllamaModelIndex;

    public ObservableCollection<string> LibraryFolders { get; } = [];
    /// <summary>
    /// Filled by LoadDevicesAsync, which clears the collection and refills it on each call.
    /// </summary>
    public ObservableCollection<DeviceRowViewModel> Devices { get; } = [];
    public ObservableCollection<string> OllamaModelOptions { get; } = [DefaultOllamaMetadataModel];

    public IReadOnlyList<ThemeInfo> AvailableThemes => _themeService.AvailableThemes;
    /// <summary>
    /// The semantic provider identifiers. The IsXxxSelected flags compare SemanticTagProvider
    /// against these exact lowercase strings, and RefreshAiUsageSummariesAsync sends the same names
    /// to the cap service.
    /// </summary>
    public IReadOnlyList<string> AvailableSemanticProviders { get; } =
        ["none", "ollama", "anthropic", "anthropic-cli", "copilot-cli", "gemini", "gemini-cli", "openai-compatible"];
    public IReadOnlyList<string> AvailableEnrichmentSchedules { get; } = ["manual", "daily", "weekly", "monthly"];
    public IReadOnlyList<string> AvailableRepeatModes { get; } = ["Off", "All", "One"];
    /// <summary>
    /// Enumerable.Range(1, 28) yields only days 1 to 28, so the chosen monthly backup day exists in
    /// every month, February included.
    /// </summary>
    public IReadOnlyList<int> AvailableBackupDaysOfMonth { get; } = Enumerable.Range(1, 28).ToList();
    public IReadOnlyList<string> AvailableNormalizationTagTypes => _tagNormalizationService.SupportedTagTypes;
    /// <summary>
    /// Value is the number written to AudioOutputChannels; 0 is the source layout, as its label
    /// says.
    /// </summary>
    public IReadOnlyList<AudioChannelOption> AvailableAudioChannels { get; } =
        [new(0, "Source (no remix)"), new(1, "Mono"), new(2, "Stereo")];

    /// <summary>The repeat mode as the playback tab's list names it.</summary>
    public string DefaultRepeatModeDisplay
    {
        get => DefaultRepeatMode.ToString();
        // Text that Enum.TryParse can't read, or null, falls back to Off. For example "All" gives
        // RepeatMode.All, but "all" or "Shuffle" gives Off, because this overload is
        // case-sensitive. It also accepts numeric strings.
        set => DefaultRepeatMode = Enum.TryParse<RepeatMode>(value, out var mode) ? mode : RepeatMode.Off;
    }

    /// <summary>The repeat mode is the base's setting, so its display name follows it here.</summary>
    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The base call runs first, so listeners see DefaultRepeatMode change before the derived
        // notice. The nested raise carries a different property name, so it passes through this
        // override once more and stops.
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(DefaultRepeatMode))
            OnPropertyChanged(nameof(DefaultRepeatModeDisplay));
    }

    public AudioChannelOption? SelectedAudioChannelOption
    {
        // Returns null when AudioOutputChannels matches none of the three options, for example 6;
        // the setter maps a null choice back to 0.
        get => AvailableAudioChannels.FirstOrDefault(o => o.Value == AudioOutputChannels);
        set => AudioOutputChannels = value?.Value ?? 0;
    }

    /// <summary>
    /// The generated hook for AudioOutputChannels, so the bound selection refreshes whenever the
    /// channel count changes from any source.
    /// </summary>
    partial void OnAudioOutputChannelsChanged(int value) => OnPropertyChanged(nameof(SelectedAudioChannelOption));

    public AudioDeviceItem? SelectedOutputDevice
    {
        // A null stored id is looked up as an empty string, which matches the single "System
        // default" entry from LoadAudioDevicesAsync. The ?. yields null while
        // AvailableOutputDevices is null.
        get => AvailableOutputDevices?.FirstOrDefault(d => d.Id == (SelectedOutputDeviceId ?? string.Empty));
        // The reverse mapping: an item with an empty id stores null, so the default device is
        // saved as null rather than an empty string.
        set => SelectedOutputDeviceId = string.IsNullOrEmpty(value?.Id) ? null : value.Id;
    }

    /// <summary>
    /// Either the id or the device list can change what SelectedOutputDevice resolves to, so both
    /// raise it.
    /// </summary>
    partial void OnSelectedOutputDeviceIdChanged(string? value) => OnPropertyChanged(nameof(SelectedOutputDevice));
    partial void OnAvailableOutputDevicesChanged(ObservableCollection<AudioDeviceItem> value) => OnPropertyChanged(nameof(SelectedOutputDevice));

    /// <summary>
    /// Plain ordinal, case-sensitive comparisons, unlike the case-insensitive schedule and TLS
    /// checks below.
    /// </summary>
    public bool IsOllamaSelected => SemanticTagProvider == "ollama";
    public bool IsAnthropicSelected => SemanticTagProvider == "anthropic";
    public bool IsAnthropicCliSelected => SemanticTagProvider == "anthropic-cli";
    public bool IsCopilotCliSelected => SemanticTagProvider == "copilot-cli";
    public bool IsGeminiSelected => SemanticTagProvider == "gemini";
    public bool IsGeminiCliSelected => SemanticTagProvider == "gemini-cli";
    public bool IsOpenAiCompatibleSelected => SemanticTagProvider == "openai-compatible";
    public bool IsSpotifyNotConnected => !IsSpotifyConnected;
    public bool IsNotApplyingTagNormalization => !IsApplyingTagNormalization;
    public bool IsNotWarmupRunning => !IsWarmupRunning;
    public bool IsAfterHoursModeSelected => string.Equals(AiProcessingScheduleMode, "after-hours", StringComparison.OrdinalIgnoreCase);
    public bool IsAutomatedBackupWeekly => string.Equals(AutomatedDatabaseBackupSchedule, "weekly", StringComparison.OrdinalIgnoreCase);
    public bool IsAutomatedBackupMonthly => string.Equals(AutomatedDatabaseBackupSchedule, "monthly", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True only for a selected mapping whose IsBuiltIn is false; a null selection fails the
    /// property pattern.
    /// </summary>
    public bool CanRemoveSelectedTagNormalization => SelectedTagNormalizationMapping is { IsBuiltIn: false };
    public bool CanAcceptSelectedTagNormalizationSuggestion => SelectedTagNormalizationSuggestion is not null;
    public bool IsRemoteServerUserCertMode => string.Equals(RemoteServerTlsMode, "UserCert", StringComparison.OrdinalIgnoreCase);
    public bool HasCertFingerprint => !string.IsNullOrEmpty(RemoteServerCertFingerprint);
    /// <summary>
    /// Masks with one bullet for each character, so the token's length still shows; for example, an
    /// unrevealed 32-character token displays as 32 bullets. An empty token displays as empty
    /// either way.
    /// </summary>
    public string RemoteServerTokenDisplay => RemoteServerTokenRevealed || string.IsNullOrEmpty(RemoteServerToken)
        ? RemoteServerToken
        : new string('•', RemoteServerToken.Length);

    /// <summary>
    /// The restore reads the path from the storage profile fresh on each call.
    /// </summary>
    private string GetDatabasePath() => _storageProfile.DatabasePath;

    /// <summary>Reverts a live theme preview to the theme the screen loaded with.</summary>
    public void RevertTheme() => _themeService.ApplyTheme(_originalTheme);

    /// <summary>
    /// Whether an editable setting differs from what was loaded; the record compares by value, so
    /// the argument order must match Snapshot's.
    /// </summary>
    public bool IsDirty =>
        !string.Equals(_savedRemoteServerPublicEndpoint, RemoteServerPublicEndpoint ?? string.Empty, StringComparison.Ordinal)
        || _snapshot != CaptureSnapshot();

    /// <summary>
    /// Settings that ApplyTo writes but that are missing here, such as the remote-server options,
    /// SemanticTagProvider, SpotifyOAuthPort and the similarity computation schedule, don't affect
    /// IsDirty. A new setting must be added here and to Snapshot at the same position.
    /// </summary>
    private Snapshot CaptureSnapshot() => new(
        SelectedTheme, AutoAcceptEnabled, AutoEnrichOnScan, WriteEnrichedMetadataToFiles,
        DownloadArtworkFromExternalSources, SyncArtworkToMusicFolders, SyncArtworkToNfoFiles,
        NotifyOnTrackChange, NotifyOnScanComplete, NotifyOnEnrichComplete, NotifyOnError,
        MinimizeToTray, CloseToTray, ShowVisualizer, ShowWaveform, DefaultShuffle, DefaultRepeatMode,
        DefaultCrossfadeEnabled, DefaultCrossfadeDurationMs, DefaultTrackTransition, ReplayGainMode,
        SuppressDoubleClickResetPrompt, TrackActiveSongInQueue, TrackActiveSongInLibrary, AlwaysRevealPlayingSongInLibrary,
        EnableAiMetadataSuggestions, EnableSemanticSearch, AiMetadataSuggestMoods, AiMetadataSuggestThemes, AiMetadataSuggestInstruments,
        UseConfidenceAwareGeniusThemes, UseTransientGeniusAnnotationsForThemes,
        EnableAutomatedDatabaseBackups, AutomatedDatabaseBackupFolder, AutomatedDatabaseBackupRotationCount,
        AutomatedDatabaseBackupSchedule, AutomatedDatabaseBackupTime, AutomatedDatabaseBackupDayOfWeek, AutomatedDatabaseBackupDayOfMonth,
        EnrichmentRescanSchedule, EnrichmentRescanTime,
        OllamaBaseUrl, OllamaMetadataSuggestionModel, CopilotCliModel, AnthropicApiModel, AnthropicCliModel,
        GeminiApiModel, GeminiCliModel, OpenAiCompatibleBaseUrl, OpenAiCompatibleModel, OpenAiCompatibleProfile,
        OpenAiCompatibleDenyDataCollection,
        AiMonthlyCallCapAnthropicApi, AiMonthlyCallCapAnthropicCli, AiMonthlyCallCapCopilotCli, AiMonthlyCallCapOllama,
        AiMonthlyCallCapGeminiApi, AiMonthlyCallCapGeminiCli, AiMonthlyCallCapOpenAiCompatible, AiSummaryTimeoutSeconds,
        AiCallCapPeriodAnthropicApi, AiCallCapPeriodAnthropicCli, AiCallCapPeriodCopilotCli, AiCallCapPeriodOllama,
        AiCallCapPeriodGeminiApi, AiCallCapPeriodGeminiCli, AiCallCapPeriodOpenAiCompatible,
        AiRpmCapAnthropicApi, AiRpmCapAnthropicCli, AiRpmCapCopilotCli, AiRpmCapOllama,
        AiRpmCapGeminiApi, AiRpmCapGeminiCli, AiRpmCapOpenAiCompatible,
        AiDailyTokenCapAnthropicApi, AiDailyTokenCapAnthropicCli, AiDailyTokenCapCopilotCli, AiDailyTokenCapOllama,
        AiDailyTokenCapGeminiApi, AiDailyTokenCapGeminiCli, AiDailyTokenCapOpenAiCompatible,
        MusicBrainzEnabled, AcousticBrainzEnabled, LastFmEnabled, GeniusEnabled, DiscogsEnabled, AcoustIdEnabled, TheAudioDbEnabled,
        SelectedOutputDeviceId, AudioOutputExclusive, AudioOutputChannels, AudioBufferLatencyMs, AudioBufferCount,
        VolumeNormalizationEnabled, EnableLastFmScrobbling,
        FavoritesAutoExportEnabled, FavoritesAutoExportPath, FavoritesExportUseRelativePaths,
        AiProcessingScheduleMode, AiProcessingWindowStart, AiProcessingWindowEnd,
        AiBatchSize, AiBatchInterBatchDelayMs, AiMaxConcurrency,
        SimilarityWeightGenre, SimilarityWeightMood, SimilarityWeightTempo, SimilarityWeightTone, SimilarityWeightInstrumentation,
        SimilarityWeightVocalStyle, SimilarityWeightLyricalThemes, SimilarityWeightProductionStyle, SimilarityWeightEra,
        SimilarityWeightSubgenre, ForcedOfflineMode);

    /// <summary>Keeps a model name that is not among the known ones in the list, so it stays selectable.</summary>
    private void EnsureOllamaMetadataModelVisible(string? modelName)
    {
        // The name is trimmed before the check and the add, so surrounding spaces are dropped. The
        // check ignores case, so a name that differs from a listed one only in case is not added
        // again.
        var name = modelName?.Trim();
        if (!string.IsNullOrWhiteSpace(name) && !OllamaModelOptions.Contains(name, StringComparer.OrdinalIgnoreCase))
            OllamaModelOptions.Add(name);
    }

    /// <summary>LibVLC plays on the system's default output; it offers no device choice.</summary>
    private Task LoadAudioDevicesAsync()
    {
        // Replaces the list with one entry whose empty id is what SelectedOutputDevice matches for
        // a null stored id; nothing is awaited, so the method returns a completed task.
        AvailableOutputDevices = [new AudioDeviceItem(string.Empty, "System default")];
        return Task.CompletedTask;
    }

    private async Task LoadSpotifyConnectionStatusAsync(CancellationToken ct = default)
    {
        // A null or empty user name counts as not connected. Any exception is logged and shown as
        // not connected instead of propagating to the caller.
        try
        {
            var userName = await _spotifyConnector.GetConnectedUserNameAsync(ct);
            IsSpotifyConnected = !string.IsNullOrEmpty(userName);
            SpotifyConnectionStatus = IsSpotifyConnected ? "Connected as " + userName : "Not connected";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read the Spotify connection.");
            IsSpotifyConnected = false;
            SpotifyConnectionStatus = "Not connected";
        }
    }

    /// <summary>Each AI provider's calls in its cap period against its call cap.</summary>
    private async Task RefreshAiUsageSummariesAsync(CancellationToken ct = default)
    {
        // A local helper that captures ct, ignores the third tuple item, and formats the calls
        // against the limit through FormatCapLine.
        async Task<string> Line(string provider)
        {
            var (calls, limit, _) = await _capService.GetUsageAsync(provider, ct);
            return FormatCapLine(calls, limit);
        }

        // The seven providers are queried one after another. An exception from any call stops the
        // rest and propagates to the caller, and the summaries set before it stay as they are.
        AiUsageSummaryAnthropicApi = await Line("anthropic");
        AiUsageSummaryAnthropicCli = await Line("anthropic-cli");
        AiUsageSummaryCopilotCli = await Line("copilot-cli");
        AiUsageSummaryOllama = await Line("ollama");
        AiUsageSummaryGeminiApi = await Line("gemini");
        AiUsageSummaryGeminiCli = await Line("gemini-cli");
        AiUsageSummaryOpenAiCompatible = await Line("openai-compatible");
    }

    /// <summary>
    /// Tests a metadata service's key: the typed one, else the stored one. A named client sends it
    /// at the address Hosting gives that client; the unnamed one takes absolute URLs.
    /// </summary>
    private async Task<string> TestApiKeyAsync(string typedKey, string resource, Func<string, HttpRequestMessage> request, CancellationToken ct, string clientName = "")
    {
        // A typed key wins and is trimmed. A blank box falls back to the stored credential for
        // this resource, used exactly as stored. Only a null or empty result reports that no key
        // is configured.
        var key = string.IsNullOrWhiteSpace(typedKey) ? _credentials.GetCredential(resource) : typedKey.Trim();
        if (string.IsNullOrEmpty(key))
            return "No API key configured.";
        try
        {
            // The caller's factory builds the message from the key, so it decides where the key
            // goes; both the request and the response are disposed when the method returns.
            using var req = request(key);
            // clientName defaults to empty, the name IHttpClientFactory uses for its default
            // client.
            using var resp = await _httpClientFactory.CreateClient(clientName).SendAsync(req, ct);
            // Any non-success code is reported as a number; for example, an unauthorized reply
            // gives "Failed: HTTP 401". Network errors and cancellation land in the catch and show
            // as "Error: " followed by the message.
            return resp.IsSuccessStatusCode ? "Connected successfully." : $"Failed: HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }
    }

    private static HttpRequestMessage Get(string url) => new(HttpMethod.Get, url);

    // ------------------------------------------------------------ saving

    /// <summary>Writes every editable setting back to the preferences row and the credential store.</summary>
    private async Task SaveSettingsAsync(CancellationToken ct)
    {
        // Validation runs before IsSaving is set, so an invalid endpoint returns with nothing
        // stored, not even the typed secrets.
        if (!RemotePairingEndpoint.IsValidPublicEndpoint(RemoteServerPublicEndpoint))
        {
            StatusMessage = "Public pairing URL must be an HTTPS origin without a path, query, or credentials.";
            return;
        }

        IsSaving = true;
        StatusMessage = string.Empty;
        try
        {
            // The account service receives the scrobbling switch and the typed key and secret,
            // trimmed, or null when blank. This runs before the credential loop and the database
            // write, so a failure here stops the whole save.
            if (_lastFmAccounts is not null)
                await _lastFmAccounts.SaveSettingsAsync(EnableLastFmScrobbling, NullIfBlank(LastFmApiKey), NullIfBlank(LastFmSharedSecret), ct);
            // Only typed secrets are stored: a blank box keeps the credential saved earlier.
            foreach (var (resource, value) in new[]
            {
                (LastFmResource, LastFmApiKey), (LastFmSharedSecretResource, LastFmSharedSecret),
                (GeniusResource, GeniusToken), (DiscogsResource, DiscogsToken),
                (AcoustIdResource, AcoustIdApiKey), (TheAudioDbResource, TheAudioDbApiKey),
                (AnthropicResource, AnthropicApiKey), (GeminiResource, GeminiApiKey), (OpenAiCompatibleResource, OpenAiCompatibleApiKey),
            })
            {
                // A value made only of spaces counts as blank and is skipped; other values are
                // trimmed before they are stored.
                if (!string.IsNullOrWhiteSpace(value))
                    _credentials.StoreCredential(resource, CredentialUser, value.Trim());
            }

            // A fresh context for each save, disposed asynchronously when the method exits.
            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            // Ordering by Id picks the lowest-id row if there are several. When there is none, a
            // new row is added and inserted by SaveChangesAsync.
            var prefs = await db.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
            if (prefs is null)
            {
                prefs = new UserPreferences();
                db.UserPreferences.Add(prefs);
            }

            // The schedules as they were, so an edited schedule restarts its clock at this save.
            var scheduleBefore = SchedulePreferencesSnapshot.Capture(prefs);
            // ApplyTo must run between Capture and ApplyChanges: the capture holds the old
            // schedule values, and ApplyChanges receives the edited row together with the save
            // time as the new start.
            ApplyTo(prefs);
            prefs.UpdatedAt = DateTime.UtcNow;
            scheduleBefore.ApplyChanges(prefs, prefs.UpdatedAt);

            // The metadata sources are upserted by exact, case-sensitive name. A missing row is
            // created with CreatedAt, and each of the seven listed rows gets IsEnabled and a new
            // UpdatedAt whether or not it changed. Rows with other names are left untouched.
            var sources = await db.MetadataSourcesConfigs.ToListAsync(ct);
            foreach (var (name, enabled) in new[]
            {
                ("musicbrainz", MusicBrainzEnabled), ("acousticbrainz", AcousticBrainzEnabled), ("lastfm", LastFmEnabled),
                ("genius", GeniusEnabled), ("discogs", DiscogsEnabled), ("acoustid", AcoustIdEnabled), ("theaudiodb", TheAudioDbEnabled),
            })
            {
                var row = sources.FirstOrDefault(s => s.SourceName == name);
                if (row is null)
                {
                    row = new MetadataSourcesConfig { SourceName = name, CreatedAt = DateTime.UtcNow };
                    db.MetadataSourcesConfigs.Add(row);
                }
                row.IsEnabled = enabled;
                row.UpdatedAt = DateTime.UtcNow;
            }

            // One SaveChangesAsync writes the preferences row and the source rows together. The
            // Last.fm settings and the credentials were written earlier, so a database failure
            // leaves those saved.
            await db.SaveChangesAsync(ct);
            // Offline mode is pushed only when it differs from the service's current forced state,
            // and only after the database write has succeeded.
            if (ForcedOfflineMode != _connectivityService.IsOfflineModeForced)
                await _connectivityService.SetForcedOfflineModeAsync(ForcedOfflineMode, ct);

            _originalTheme = SelectedTheme;
            _savedRemoteServerPublicEndpoint = RemoteServerPublicEndpoint ?? string.Empty;
            // Clearing the boxes means a later save with blank boxes keeps the stored credentials.
            // The secrets are not in the Snapshot, so clearing them doesn't affect IsDirty.
            LastFmApiKey = LastFmSharedSecret = GeniusToken = DiscogsToken = AcoustIdApiKey = TheAudioDbApiKey = string.Empty;
            AnthropicApiKey = GeminiApiKey = OpenAiCompatibleApiKey = string.Empty;
            // The snapshot is taken after the boxes are cleared and the endpoint is recorded, so
            // IsDirty reads false right after a save.
            _snapshot = CaptureSnapshot();
            StatusMessage = "Settings saved.";
            // Raised only on success; a failure keeps the window open with the error shown in
            // StatusMessage.
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings");
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            // Cleared on both the success and the failure path. The early validation return never
            // set it.
            IsSaving = false;
        }
    }

    /// <summary>
    /// Trims as well as nulling: " abc " becomes "abc", and "   " becomes null.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>The mirror of LoadAsync: every preference it reads from the row.</summary>
    private void ApplyTo(UserPreferences prefs)
    {
        // The base settings are written first, so any preference that the lines below also set
        // ends with this class's value.
        ApplyBaseSettingsTo(prefs);
        prefs.EnableMetadataAutoAccept = AutoAcceptEnabled;
        prefs.AutoEnrichOnScan = AutoEnrichOnScan;
        prefs.WriteEnrichedMetadataToFiles = WriteEnrichedMetadataToFiles;
        prefs.DownloadArtworkFromExternalSources = DownloadArtworkFromExternalSources;
        prefs.SyncArtworkToMusicFolders = SyncArtworkToMusicFolders;
        prefs.SyncArtworkToNfoFiles = SyncArtworkToNfoFiles;
        prefs.Theme = SelectedTheme;
        prefs.RemoteServerEnabled = RemoteServerEnabled;
        prefs.RemoteServerBindMode = RemoteServerBindMode;
        prefs.RemoteServerPort = RemoteServerPort;
        prefs.RemoteServerAdvertiseMdns = RemoteServerAdvertiseMdns;
        prefs.RemoteServerTlsMode = RemoteServerTlsMode;
        prefs.RemoteServerUserCertPath = RemoteServerUserCertPath;
        // The tab saves the certificate's password under "user-cert"; the server's start reads it there.
        if (!string.IsNullOrWhiteSpace(RemoteServerUserCertPath))
            prefs.RemoteServerUserCertPasswordRef = "user-cert";
        prefs.RemoteServerTrustForwardedHeaders = RemoteServerTrustForwardedHeaders;
        prefs.RemoteServerForwardedHeadersKnownNetworks = RemoteServerForwardedHeadersKnownNetworks;
        // A blank endpoint is stored as null; SaveSettingsAsync validated it before calling this
        // method.
        prefs.RemoteServerPublicEndpoint = NullIfBlank(RemoteServerPublicEndpoint);
        prefs.EnableAiMetadataSuggestions = EnableAiMetadataSuggestions;
        prefs.EnableSemanticSearch = EnableSemanticSearch;
        prefs.AiMetadataSuggestMoods = AiMetadataSuggestMoods;
        prefs.AiMetadataSuggestThemes = AiMetadataSuggestThemes;
        prefs.AiMetadataSuggestInstruments = AiMetadataSuggestInstruments;
        prefs.UseConfidenceAwareGeniusThemes = UseConfidenceAwareGeniusThemes;
        prefs.UseTransientGeniusAnnotationsForThemes = UseTransientGeniusAnnotationsForThemes;
        prefs.EnableAutomatedDatabaseBackups = EnableAutomatedDatabaseBackups;
        prefs.AutomatedDatabaseBackupFolder = AutomatedDatabaseBackupFolder;
        prefs.AutomatedDatabaseBackupRotationCount = AutomatedDatabaseBackupRotationCount;
        prefs.AutomatedDatabaseBackupSchedule = AutomatedDatabaseBackupSchedule;
        prefs.AutomatedDatabaseBackupTime = AutomatedDatabaseBackupTime;
        prefs.AutomatedDatabaseBackupDayOfWeek = AutomatedDatabaseBackupDayOfWeek;
        prefs.AutomatedDatabaseBackupDayOfMonth = AutomatedDatabaseBackupDayOfMonth;
        prefs.EnrichmentRescanSchedule = EnrichmentRescanSchedule;
        prefs.EnrichmentRescanTime = EnrichmentRescanTime;
        prefs.SpotifyOAuthPort = SpotifyOAuthPort;
        prefs.SemanticTagProvider = SemanticTagProvider;
        prefs.OllamaBaseUrl = OllamaBaseUrl;
        prefs.OllamaMetadataSuggestionModel = OllamaMetadataSuggestionModel;
        prefs.CopilotCliModel = CopilotCliModel;
        prefs.AnthropicApiModel = AnthropicApiModel;
        prefs.AnthropicCliModel = AnthropicCliModel;
        prefs.GeminiApiModel = GeminiApiModel;
        prefs.GeminiCliModel = GeminiCliModel;
        prefs.OpenAiCompatibleBaseUrl = OpenAiCompatibleBaseUrl;
        prefs.OpenAiCompatibleModel = OpenAiCompatibleModel;
        prefs.OpenAiCompatibleProfile = OpenAiCompatibleProfile;
        prefs.OpenAiCompatibleDenyDataCollection = OpenAiCompatibleDenyDataCollection;
        prefs.AiMonthlyCallCapAnthropicApi = AiMonthlyCallCapAnthropicApi;
        prefs.AiMonthlyCallCapAnthropicCli = AiMonthlyCallCapAnthropicCli;
        prefs.AiMonthlyCallCapCopilotCli = AiMonthlyCallCapCopilotCli;
        prefs.AiMonthlyCallCapOllama = AiMonthlyCallCapOllama;
        prefs.AiMonthlyCallCapGeminiApi = AiMonthlyCallCapGeminiApi;
        prefs.AiMonthlyCallCapGeminiCli = AiMonthlyCallCapGeminiCli;
        prefs.AiMonthlyCallCapOpenAiCompatible = AiMonthlyCallCapOpenAiCompatible;
        prefs.AiRpmCapAnthropicApi = AiRpmCapAnthropicApi;
        prefs.AiRpmCapAnthropicCli = AiRpmCapAnthropicCli;
        prefs.AiRpmCapCopilotCli = AiRpmCapCopilotCli;
        prefs.AiRpmCapOllama = AiRpmCapOllama;
        prefs.AiRpmCapGeminiApi = AiRpmCapGeminiApi;
        prefs.AiRpmCapGeminiCli = AiRpmCapGeminiCli;
        prefs.AiRpmCapOpenAiCompatible = AiRpmCapOpenAiCompatible;
        prefs.AiDailyTokenCapAnthropicApi = AiDailyTokenCapAnthropicApi;
        prefs.AiDailyTokenCapAnthropicCli = AiDailyTokenCapAnthropicCli;
        prefs.AiDailyTokenCapCopilotCli = AiDailyTokenCapCopilotCli;
        prefs.AiDailyTokenCapOllama = AiDailyTokenCapOllama;
        prefs.AiDailyTokenCapGeminiApi = AiDailyTokenCapGeminiApi;
        prefs.AiDailyTokenCapGeminiCli = AiDailyTokenCapGeminiCli;
        prefs.AiDailyTokenCapOpenAiCompatible = AiDailyTokenCapOpenAiCompatible;
        prefs.AiSummaryTimeoutSeconds = AiSummaryTimeoutSeconds;
        prefs.AiProcessingScheduleMode = AiProcessingScheduleMode;
        prefs.AiProcessingWindowStart = AiProcessingWindowStart;
        prefs.AiProcessingWindowEnd = AiProcessingWindowEnd;
        prefs.AiBatchSize = AiBatchSize;
        prefs.AiBatchInterBatchDelayMs = AiBatchInterBatchDelayMs;
        prefs.AiMaxConcurrency = AiMaxConcurrency;
        prefs.SimilarityComputationSchedule = SimilarityComputationSchedule;
        prefs.SimilarityComputationTime = SimilarityComputationTime;
        prefs.SimilarityWeightGenre = SimilarityWeightGenre;
        prefs.SimilarityWeightMood = SimilarityWeightMood;
        prefs.SimilarityWeightTempo = SimilarityWeightTempo;
        prefs.SimilarityWeightTone = SimilarityWeightTone;
        prefs.SimilarityWeightInstrumentation = SimilarityWeightInstrumentation;
        prefs.SimilarityWeightVocalStyle = SimilarityWeightVocalStyle;
        prefs.SimilarityWeightLyricalThemes = SimilarityWeightLyricalThemes;
        prefs.SimilarityWeightProductionStyle = SimilarityWeightProductionStyle;
        prefs.SimilarityWeightEra = SimilarityWeightEra;
        prefs.SimilarityWeightSubgenre = SimilarityWeightSubgenre;
        // A null id means the system default, as SelectedOutputDevice maps it.
        prefs.AudioOutputDeviceId = SelectedOutputDeviceId;
        prefs.AudioOutputExclusive = AudioOutputExclusive;
        prefs.AudioOutputChannels = AudioOutputChannels;
        prefs.AudioBufferLatencyMs = AudioBufferLatencyMs;
        prefs.AudioBufferCount = AudioBufferCount;
        prefs.VolumeNormalizationEnabled = VolumeNormalizationEnabled;
        prefs.EnableLastFmScrobbling = EnableLastFmScrobbling;
        prefs.FavoritesAutoExportEnabled = FavoritesAutoExportEnabled;
        prefs.FavoritesAutoExportPath = FavoritesAutoExportPath;
        prefs.FavoritesExportUseRelativePaths = FavoritesExportUseRelativePaths;
    }

    // ------------------------------------------------------------ database and library

    /// <summary>Replaces the database with a chosen backup; the app reads it after a restart.</summary>
    private async Task RunRestoreDatabaseAsync(string? path)
    {
        // A null or blank path does nothing and shows no prompt.
        if (string.IsNullOrWhiteSpace(path))
            return;
        if (!await _confirmationDialogService.ConfirmAsync(
                $"Replace the current library database with {Path.GetFileName(path)}? Restart the app afterwards to use it.",
                "Restore database?"))
            return;
        try
        {
            var dbPath = GetDatabasePath();
            // Keeps the current database beside it, in case the backup is not the one wanted.
            File.Copy(dbPath, dbPath + $".before-restore-{DateTime.Now:yyyyMMdd-HHmmss}", true);
            // Runs only after the safety copy succeeded; if that copy throws, the live file is not
            // touched.
            File.Copy(path, dbPath, true);
            // Deleting SQLite's write-ahead log and shared-memory files keeps pages left over from
            // the old database from being applied to the restored file. File.Delete does nothing
            // when a file is absent.
            File.Delete(dbPath + "-wal");
            File.Delete(dbPath + "-shm");
            StatusMessage = "Database restored. Restart PelvaZo to use it.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Database restore failed");
            StatusMessage = $"Restore failed: {ex.Message}";
        }
    }

    // ------------------------------------------------------------ remote server

    private void UpdateRemoteServerStatus()
    {
        // Describes the configured listen address; it does not check whether a server is running.
        if (!RemoteServerEnabled)
        {
            RemoteServerStatus = "Server disabled.";
            return;
        }

        var bindHost = string.Equals(RemoteServerBindMode, "Lan", StringComparison.OrdinalIgnoreCase) ? "0.0.0.0" : "127.0.0.1";
        var tlsOff = string.Equals(RemoteServerTlsMode, "None", StringComparison.OrdinalIgnoreCase);
        RemoteServerStatus = $"{(tlsOff ? "http" : "https")}://{bindHost}:{RemoteServerPort} ({RemoteServerBindMode}, {(tlsOff ? "TLS=Off" : "TLS=" + RemoteServerTlsMode)})";
    }

    private async Task RefreshCertificateFingerprintAsync(CancellationToken ct = default)
    {
        try
        {
            // With no provisioner, or with TLS off, the fingerprint is empty. Otherwise the
            // certificate from EnsureLoadedAsync is rendered by FormatFingerprint. A failure is
            // logged and clears the fingerprint instead of propagating.
            RemoteServerCertFingerprint = _certificateProvisioner is null || string.Equals(RemoteServerTlsMode, "None", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : CertificateProvisioner.FormatFingerprint(await _certificateProvisioner.EnsureLoadedAsync(ct));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh remote server certificate fingerprint.");
            RemoteServerCertFingerprint = string.Empty;
        }
    }

    private async Task RunRegenerateCertificateAsync(CancellationToken ct)
    {
        if (_certificateProvisioner is null)
            return;
        try
        {
            // The fingerprint changes only after RegenerateAsync returns, so on failure the old
            // one stays displayed along with the error status.
            RemoteServerCertFingerprint = CertificateProvisioner.FormatFingerprint(await _certificateProvisioner.RegenerateAsync(ct));
            RemoteServerStatus = "Certificate regenerated; paired devices must re-pin it.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Certificate regeneration failed.");
            RemoteServerStatus = $"Certificate regeneration failed: {ex.Message}";
        }
    }

    private async Task RunSaveUserCertPasswordAsync(string password, CancellationToken ct)
    {
        // An empty password is ignored, so it cannot overwrite a saved one. "user-cert" is the
        // same key that ApplyTo records as the password reference. The box is cleared only after
        // the store succeeds.
        if (_certificatePasswordStore is null || string.IsNullOrEmpty(password))
            return;
        await _certificatePasswordStore.SetAsync("user-cert", password, ct);
        RemoteServerUserCertPassword = string.Empty;
        RemoteServerStatus = "Certificate password saved.";
    }

    private async Task RunRegenerateRemoteServerTokenAsync(CancellationToken ct)
    {
        if (_remoteTokenStore is null)
            return;
        // The new token replaces the displayed one at once; the display stays masked unless it is
        // revealed.
        RemoteServerToken = await _remoteTokenStore.RegenerateAsync(ct);
        RemoteServerStatus = "Token regenerated.";
    }

    private async Task LoadDevicesAsync(CancellationToken ct = default)
    {
        if (_tokenService is null)
            return;
        IsLoadingDevices = true;
        try
        {
            // Because the list is cleared first, a failure partway leaves only the rows added
            // before it. Revoked tokens are included, so the list shows both states; for example,
            // 3 tokens with 1 revoked reads "2 active, 1 revoked.".
            Devices.Clear();
            foreach (var token in await _tokenService.ListAsync(includeRevoked: true, ct))
                Devices.Add(new DeviceRowViewModel(token));
            DevicesStatus = Devices.Count == 0
                ? "No devices yet."
                : $"{Devices.Count(d => !d.IsRevoked)} active, {Devices.Count(d => d.IsRevoked)} revoked.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load remote device list.");
            DevicesStatus = $"Failed to load devices: {ex.Message}";
        }
        finally
        {
            IsLoadingDevices = false;
        }
    }

    private Task RunRefreshDevicesAsync() => LoadDevicesAsync();

    private async Task RunAddDeviceAsync()
    {
        // MainWindow.Current must exist to own the modal dialog; without it, or without the token
        // service, nothing happens.
        if (_tokenService is null || MainWindow.Current is not { } owner)
            return;
        var tlsOff = string.Equals(RemoteServerTlsMode, "None", StringComparison.OrdinalIgnoreCase);
        var host = string.Equals(RemoteServerBindMode, "Lan", StringComparison.OrdinalIgnoreCase) ? Environment.MachineName : "127.0.0.1";
        // Resolve receives the public endpoint, a fallback URL built from scheme, host and port,
        // and the fingerprint, which is empty when TLS is off; it returns the endpoint and
        // fingerprint that the dialog pairs with.
        var (endpoint, fingerprint) = RemotePairingEndpoint.Resolve(
            RemoteServerPublicEndpoint, $"{(tlsOff ? "http" : "https")}://{host}:{RemoteServerPort}",
            tlsOff ? string.Empty : RemoteServerCertFingerprint ?? string.Empty);
        // Without TLS there is no certificate to pin: the pairing carries no fingerprint, not an empty one.
        var dialog = new AddDeviceDialog(_tokenService, endpoint, Environment.MachineName, NullIfBlank(fingerprint));
        await dialog.ShowDialog(owner);
        // The list reloads only when the dialog created a token; cancelling leaves it as it was.
        if (dialog.CreatedTokenId is not null)
            await LoadDevicesAsync();
    }

    private async Task RunRevokeDeviceAsync(int id, string name)
    {
        // Short-circuit evaluation: without the token service, no confirmation dialog is shown.
        if (_tokenService is null
            || !await _confirmationDialogService.ConfirmAsync($"The device “{name}” will stop working immediately.", "Revoke device?"))
            return;
        // Once confirmed, the revoke can't be cancelled from here. The status set after the reload
        // replaces the summary that LoadDevicesAsync wrote.
        await _tokenService.RevokeAsync(id, CancellationToken.None);
        await LoadDevicesAsync();
        DevicesStatus = $"Revoked “{name}”.";
    }

    // ------------------------------------------------------------ Last.fm account

    /// <summary>The connected account, its queued plays and their delivery, from the account and scrobbling services.</summary>
    private async Task RefreshLastFmOwnershipAsync(CancellationToken ct = default)
    {
        // Returns before any service call when the account service is absent; the delivery status
        // is refreshed only when the scrobbling service also exists.
        if (_lastFmAccounts is null)
            return;
        if (_lastFmScrobbling is not null)
            LastFmDeliveryStatus = LastFmDeliveryStatusFormatter.Format(await _lastFmScrobbling.GetDeliveryStatusAsync(ct));
        var summary = await _lastFmAccounts.GetOwnershipSummaryAsync(ct);
        var state = _lastFmAccounts.State;
        // A session fingerprint means the account is authenticated, and an account key means it is
        // verified. When authenticated but not verified, the status shows the verification error,
        // or the pending message when there is none.
        IsLastFmAuthenticated = state.SessionFingerprint is not null;
        LastFmScrobblingStatus = !IsLastFmAuthenticated
            ? "Not connected"
            : state.AccountKey is not null
                ? $"Connected as {summary.Username}"
                : state.VerificationError ?? "Account verification pending — plays are held.";
        LastFmQueueStatus = $"Pending for this account: {summary.CurrentAccount}. Held for other accounts: {summary.OtherAccounts}. "
            + $"Unassigned: {summary.Unassigned}. Awaiting session verification: {summary.AwaitingVerification}.";
        HasUnassignedLastFmPlays = summary.Unassigned > 0;
        // Assigning needs both unassigned plays and a verified account key; for example, 4
        // unassigned plays with no key set the unassigned flag but leave assigning disabled.
        CanAssignLastFmPlays = HasUnassignedLastFmPlays && summary.AccountKey is not null;
    }

    private Task RunRefreshLastFmQueueAsync(CancellationToken ct) => RunLastFmAsync(() => RefreshLastFmOwnershipAsync(ct));

    private Task RunConnectLastFmAsync(CancellationToken ct) => RunLastFmAsync(async () =>
    {
        // Typed values are used as entered, without trimming, and blank boxes fall back to the
        // stored credentials. If either value is still blank, the step throws, and RunLastFmAsync
        // shows the message as the status.
        var key = string.IsNullOrWhiteSpace(LastFmApiKey) ? _credentials.GetCredential(LastFmResource) : LastFmApiKey;
        var secret = string.IsNullOrWhiteSpace(LastFmSharedSecret) ? _credentials.GetCredential(LastFmSharedSecretResource) : LastFmSharedSecret;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
            throw new InvalidOperationException("Enter the API key and shared secret first.");
        // The ! holds because RunLastFmAsync returns before running this step when the service is
        // null.
        var uri = await _lastFmAccounts!.BeginAuthenticationAsync(key, secret, ct);
        // The boxes are cleared and both statuses show "[saved]" only after
        // BeginAuthenticationAsync returns; if it throws, the boxes keep their text.
        LastFmApiKey = LastFmSharedSecret = string.Empty;
        LastFmKeyStatus = LastFmSharedSecretStatus = "[saved]";
        // The browser opens only when a URI came back and a main window exists; the pending flag
        // is set either way.
        if (uri is not null && MainWindow.Current is { } window)
            await window.Launcher.LaunchUriAsync(uri);
        LastFmAuthorizationPending = true;
        LastFmScrobblingStatus = "Authorize in your browser, then click Complete Authorization.";
    });

    private Task RunCompleteLastFmAuthAsync(CancellationToken ct) => RunLastFmAsync(async () =>
    {
        await _lastFmAccounts!.CompleteAuthenticationAsync(ct);
        LastFmAuthorizationPending = false;
        // Scrobbling is switched on only in the view model; it reaches the preferences row on the
        // next save, as the appended status says.
        EnableLastFmScrobbling = true;
        await RefreshLastFmOwnershipAsync(ct);
        LastFmScrobblingStatus += " Save settings to enable collection.";
    });

    private Task RunDisconnectLastFmAsync(CancellationToken ct) => RunLastFmAsync(async () =>
    {
        await _lastFmAccounts!.DisconnectAsync(ct);
        LastFmAuthorizationPending = false;
        // Scrobbling is switched off in the view model only; the row keeps its old value until a
        // save.
        EnableLastFmScrobbling = false;
        await RefreshLastFmOwnershipAsync(ct);
    });

    private Task RunAssignLastFmPlaysAsync(CancellationToken ct) => RunLastFmAsync(() => ResolveLastFmPlaysAsync(discard: false, ct));

    private Task RunDiscardLastFmPlaysAsync(CancellationToken ct) => RunLastFmAsync(() => ResolveLastFmPlaysAsync(discard: true, ct));

    /// <summary>The unassigned plays are captured before asking, so the count shown is the set resolved.</summary>
    private async Task ResolveLastFmPlaysAsync(bool discard, CancellationToken ct)
    {
        // The question uses ids.Length, and ResolveUnassignedAsync receives exactly those captured
        // ids, so plays queued after the capture are not included.
        var summary = await _lastFmAccounts!.GetOwnershipSummaryAsync(ct);
        var ids = await _lastFmAccounts.CaptureUnassignedAsync(ct);
        if (ids.Length == 0)
        {
            await RefreshLastFmOwnershipAsync(ct);
            return;
        }
        // Discarding needs no verified account, but assigning does. The check comes after the
        // empty case, so an empty queue never raises this error.
        if (!discard && summary.AccountKey is null)
            throw new InvalidOperationException("Verify the connected account before assigning plays.");
        var question = discard
            ? $"Permanently discard these {ids.Length} unassigned plays? This cannot be undone."
            : $"Assign these {ids.Length} unassigned plays to {summary.Username}?";
        if (!await _confirmationDialogService.ConfirmAsync(question, "Last.fm queued plays"))
            return;
        // A discard without an account key passes an empty string as the key. The status reports
        // the count the service returns, which can differ from ids.Length.
        var changed = await _lastFmAccounts.ResolveUnassignedAsync(ids, summary.AccountKey ?? string.Empty, discard, ct);
        await RefreshLastFmOwnershipAsync(ct);
        LastFmScrobblingStatus = $"{changed} plays {(discard ? "discarded" : "assigned")}.";
    }

    /// <summary>Runs a Last.fm account step; without the account service there is none, and a failure shows as the status.</summary>
    private async Task RunLastFmAsync(Func<Task> step)
    {
        // The busy flag covers the whole step and is cleared in finally, including after a
        // failure. A failed step leaves its exception message as the status and is not rethrown.
        if (_lastFmAccounts is null)
            return;
        IsLastFmAuthenticating = true;
        try
        {
            await step();
        }
        catch (Exception ex)
        {
            LastFmScrobblingStatus = ex.Message;
        }
        finally
        {
            IsLastFmAuthenticating = false;
        }
    }

    /// <summary>A choice in the playback tab's channel list.</summary>
    public sealed record AudioChannelOption(int Value, string Label);
}
