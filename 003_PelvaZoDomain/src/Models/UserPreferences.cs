namespace PelvaZo.Domain.Models;

/// <summary>
/// User preference settings for the application (singleton - single row).
/// </summary>
public class UserPreferences
{
    /// <summary>
    /// Key of the stored settings row. A new instance holds 0 until a value is assigned.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Path to the library database file.
    /// </summary>
    public string? LibraryDatabaseLocation { get; set; }

    /// <summary>
    /// Automatically accept metadata changes if fingerprint matches.
    /// </summary>
    public bool EnableMetadataAutoAccept { get; set; }

    /// <summary>
    /// Write enriched metadata tags back into song files for better library navigation.
    /// </summary>
    public bool WriteEnrichedMetadataToFiles { get; set; }

    /// <summary>
    /// Coverart policy: whether extracted or user-selected artwork may be downloaded from external sources.
    /// </summary>
    public bool DownloadArtworkFromExternalSources { get; set; }

    /// <summary>
    /// Coverart policy: whether approved artwork should mirror into human-visible music folders.
    /// </summary>
    public bool SyncArtworkToMusicFolders { get; set; }

    /// <summary>
    /// Coverart policy: whether approved artwork should be emitted in NFO format.
    /// </summary>
    public bool SyncArtworkToNfoFiles { get; set; }

    /// <summary>
    /// Whether played tracks are scrobbled to Last.fm.
    /// </summary>
    public bool EnableLastFmScrobbling { get; set; }

    /// <summary>
    /// Last.fm account name used for scrobbling.
    /// </summary>
    public string? LastFmUsername { get; set; }

    /// <summary>
    /// Default setting for shuffle mode.
    /// </summary>
    public bool DefaultShuffle { get; set; }

    /// <summary>
    /// Default setting for crossfade between tracks.
    /// </summary>
    public bool DefaultCrossfadeEnabled { get; set; }

    /// <summary>
    /// Default crossfade duration in milliseconds.
    /// </summary>
    public int DefaultCrossfadeDurationMs { get; set; }

    /// <summary>
    /// Whether the audio visualizer is shown.
    /// </summary>
    public bool ShowVisualizer { get; set; }

    /// <summary>
    /// Whether the waveform is shown.
    /// </summary>
    public bool ShowWaveform { get; set; }

    /// <summary>
    /// Default setting for repeat mode (None, One, All).
    /// </summary>
    public string DefaultRepeatMode { get; set; } = string.Empty;

    /// <summary>
    /// Default transition mode between tracks: "Silent" (hard cut, zero overlap) or "Crossfade" (smooth overlap).
    /// </summary>
    public string DefaultTrackTransition { get; set; } = "Silent";

    /// <summary>
    /// Enable playback-position highlighting for the active song in the queue.
    /// </summary>
    public bool TrackActiveSongInQueue { get; set; } = true;

    /// <summary>
    /// Enable playback-position highlighting for the active song in library views.
    /// </summary>
    public bool TrackActiveSongInLibrary { get; set; } = true;

    /// <summary>
    /// Always reveal and select the active song in the library list after idle delay.
    /// </summary>
    public bool AlwaysRevealPlayingSongInLibrary { get; set; }

    /// <summary>
    /// Suppress the prompt shown when double-clicking a queue track to reset the queue and start playback.
    /// </summary>
    public bool SuppressDoubleClickResetPrompt { get; set; }

    /// <summary>
    /// Suppress the prompt shown when selecting a new track would abandon an active playback queue.
    /// </summary>
    public bool SuppressQueueAbandonPrompt { get; set; }

    /// <summary>
    /// Default theme preference: System, Light, or Dark.
    /// </summary>
    public string Theme { get; set; } = string.Empty;

    /// <summary>
    /// How often track similarity should be computed. "manual", "daily", "weekly".
    /// </summary>
    public string SimilarityComputationSchedule { get; set; } = string.Empty;

    /// <summary>
    /// Time of day (HH:mm) for similarity computation when schedule is daily or weekly.
    /// </summary>
    public string SimilarityComputationTime { get; set; } = string.Empty;

    /// <summary>
    /// Optional anchor used to phase-align similarity recomputation to the minute.
    /// </summary>
    public DateTime? SimilarityComputationScheduleAnchorUtc { get; set; }

    /// <summary>
    /// When similarity was last computed (UTC).
    /// </summary>
    public DateTime? SimilarityComputationLastRunUtc { get; set; }

    // ── Provider-aware metadata suggestions ────────────────────────────────────────

    /// <summary>
    /// When true, AI-powered metadata suggestions are enabled via the configured semantic tag provider.
    /// Only active when Ollama is reachable and healthy.
    /// </summary>
    public bool EnableAiMetadataSuggestions { get; set; }

    /// <summary>
    /// When true, semantic search is active for Navigate queries and AI matching.
    /// </summary>
    public bool EnableSemanticSearch { get; set; }

    /// <summary>
    /// Semantic tag provider identifier. Default: "none".
    /// </summary>
    public string SemanticTagProvider { get; set; } = "none";

    /// <summary>
    /// Base URL of the Ollama endpoint.
    /// </summary>
    public string OllamaBaseUrl { get; set; } = "http://localhost:11434";

    /// <summary>
    /// Ollama model used for metadata suggestions.
    /// </summary>
    public string OllamaMetadataSuggestionModel { get; set; } = "llama3.1:8b";

    /// <summary>
    /// Whether AI metadata suggestions include moods.
    /// </summary>
    public bool AiMetadataSuggestMoods { get; set; } = true;

    /// <summary>
    /// Whether AI metadata suggestions include themes.
    /// </summary>
    public bool AiMetadataSuggestThemes { get; set; } = true;

    /// <summary>
    /// Whether AI metadata suggestions include instruments.
    /// </summary>
    public bool AiMetadataSuggestInstruments { get; set; } = true;

    /// <summary>
    /// Whether Genius-derived themes are weighted by confidence.
    /// </summary>
    public bool UseConfidenceAwareGeniusThemes { get; set; } = true;

    /// <summary>
    /// Whether transient Genius annotations are used when deriving themes.
    /// </summary>
    public bool UseTransientGeniusAnnotationsForThemes { get; set; } = true;

    /// <summary>
    /// Enable automated database backup scheduling.
    /// </summary>
    public bool EnableAutomatedDatabaseBackups { get; set; }

    /// <summary>
    /// Full path to the backup destination folder.
    /// Defaults to the library database directory when null.
    /// </summary>
    public string? AutomatedDatabaseBackupFolder { get; set; }

    /// <summary>
    /// Number of backup files to keep on disk (newest retained).
    /// </summary>
    public int AutomatedDatabaseBackupRotationCount { get; set; } = 7;

    /// <summary>
    /// Backup schedule mode: "manual", "daily", or "weekly".
    /// </summary>
    public string AutomatedDatabaseBackupSchedule { get; set; } = "weekly";

    /// <summary>
    /// Time of day (HH:mm) when scheduled backup should run.
    /// </summary>
    public string AutomatedDatabaseBackupTime { get; set; } = "02:00";

    /// <summary>
    /// Preferred day of week for weekly backups (0 = Sunday, ..., 6 = Saturday).
    /// </summary>
    public int AutomatedDatabaseBackupDayOfWeek { get; set; }

    /// <summary>
    /// Preferred day of month for monthly backups (1-28).
    /// Used when schedule is "monthly".
    /// </summary>
    public int AutomatedDatabaseBackupDayOfMonth { get; set; } = 1;

    /// <summary>
    /// UTC timestamp of the last scheduler evaluation for backups.
    /// </summary>
    public DateTime? AutomatedDatabaseBackupLastRunUtc { get; set; }

    /// <summary>
    /// Optional anchor used to phase-align scheduled backups to the minute.
    /// </summary>
    public DateTime? AutomatedDatabaseBackupScheduleAnchorUtc { get; set; }

    /// <summary>
    /// Schedule mode for enrichment rescan: "manual", "daily", "weekly", or "monthly".
    /// </summary>
    public string EnrichmentRescanSchedule { get; set; } = "manual";

    /// <summary>
    /// Time of day (HH:mm) when scheduled enrichment rescan should run.
    /// </summary>
    public string EnrichmentRescanTime { get; set; } = "03:00";

    /// <summary>
    /// UTC timestamp of the last scheduler evaluation for enrichment rescan.
    /// </summary>
    public DateTime? EnrichmentRescanLastRunUtc { get; set; }

    /// <summary>
    /// Optional anchor used to phase-align scheduled enrichment rescan to the minute.
    /// </summary>
    public DateTime? EnrichmentRescanScheduleAnchorUtc { get; set; }

    // ── Updates UI preferences ────────────────────────────────────────────────────

    /// <summary>
    /// Skipped GitHub release tag (e.g., "v0.5.19"). When set, the updater prompt
    /// is suppressed for this specific version until the user removes the skip.
    /// </summary>
    public string? SkippedUpdateVersion { get; set; }

    // ── Window & shell preferences ────────────────────────────────────────────────

    /// <summary>
    /// When true, minimizing the window hides it to the system tray.
    /// </summary>
    public bool MinimizeToTray { get; set; }

    /// <summary>
    /// When true, clicking the window close button minimizes to the tray instead of exiting.
    /// Only effective when MinimizeToTray is also enabled.
    /// </summary>
    public bool CloseToTray { get; set; }

    /// <summary>
    /// Window left position in pixels. Persisted so the window can be restored on launch.
    /// </summary>
    public double WindowLeft { get; set; } = -1;

    /// <summary>
    /// Window top position in pixels.
    /// </summary>
    public double WindowTop { get; set; } = -1;

    /// <summary>
    /// Window width in pixels.
    /// </summary>
    public double WindowWidth { get; set; } = 1400;

    /// <summary>
    /// Window height in pixels.
    /// </summary>
    public double WindowHeight { get; set; } = 900;

    /// <summary>
    /// When true, the window is maximized on next launch.
    /// When false, the window size and position are restored from WindowLeft, WindowTop, WindowWidth, WindowHeight.
    /// </summary>
    public bool WindowMaximized { get; set; }

    // ── Audio output preferences ───────────────────────────────────────────────

    /// <summary>
    /// Identifier of the preferred audio output device (e.g. WASAPI device ID on Windows).
    /// When <c>null</c>, the application default device is used.
    /// </summary>
    public string? AudioOutputDeviceId { get; set; }

    /// <summary>
    /// When <c>true</c>, the preferred audio output device is used in exclusive mode
    /// (WASAPI-Exclusive on Windows). In exclusive mode, the application bypasses the
    /// system mixer and has direct control over the audio hardware.
    /// </summary>
    public bool AudioOutputExclusive { get; set; }

    /// <summary>
    /// Number of audio output channels to request from the device (1 = mono, 2 = stereo).
    /// </summary>
    public int AudioOutputChannels { get; set; } = 2;

    /// <summary>
    /// Preferred total buffer latency in milliseconds. When <c>null</c>, the audio engine
    /// uses its own default. Lower values reduce latency at the cost of higher CPU usage.
    /// </summary>
    public int? AudioBufferLatencyMs { get; set; }

    /// <summary>
    /// Preferred number of buffers the device should accumulate. When <c>null</c>, the
    /// audio engine selects automatically. Exposed for advanced users on devices that
    /// require specific buffer counts.
    /// </summary>
    public int? AudioBufferCount { get; set; }

    // ── Enrichment preferences ────────────────────────────────────────────────

    /// <summary>
    /// When true, newly created or updated songs are automatically re-enriched
    /// by the bulk enrichment pipeline after each scan. Manual rescan buttons
    /// always run regardless of this setting.
    /// </summary>
    public bool AutoEnrichOnScan { get; set; } = true;

    /// <summary>
    /// Default state for the "Exclude live" checkbox when importing a Spotify playlist.
    /// </summary>
    public bool ExcludeLiveTracksByDefaultOnSpotifyImport { get; set; }

    /// <summary>
    /// Default state for the "Exclude live tracks" checkbox when editing or creating Dynamic Playlists.
    /// </summary>
    public bool ExcludeLiveTracksByDefaultOnDynamicPlaylists { get; set; }

    // ── Notification preferences ──────────────────────────────────────────────

    /// <summary>
    /// When true, Windows shows a toast when the current track changes.
    /// </summary>
    public bool NotifyOnTrackChange { get; set; } = true;

    /// <summary>
    /// When true, Windows shows a toast when a library scan finishes.
    /// </summary>
    public bool NotifyOnScanComplete { get; set; } = true;

    /// <summary>
    /// When true, Windows shows a toast when enrichment finishes.
    /// </summary>
    public bool NotifyOnEnrichComplete { get; set; } = true;

    /// <summary>
    /// When true, Windows shows a toast for background errors.
    /// </summary>
    public bool NotifyOnError { get; set; } = true;

    /// <summary>
    /// When true, the app checks for a newer GitHub release in the background on startup (once per 24 hours).
    /// </summary>
    public bool EnableStartupUpdateChecks { get; set; } = true;

    // ── Layout preferences ──────────────────────────────────────────────────────

    /// <summary>
    /// Width of the left sidebar in pixels.
    /// </summary>
    public int SidebarWidthPx { get; set; } = 200;

    // ── AI dollar-cost caps + visibility ───────────────────────────────────────

    /// <summary>
    /// Anthropic API — maximum call count per period (monthly or daily, based on AiCallCapPeriodAnthropicApi).
    /// 0 = unlimited.
    /// </summary>
    public int AiMonthlyCallCapAnthropicApi { get; set; }

    /// <summary>
    /// Anthropic CLI — maximum call count per period (monthly or daily, based on AiCallCapPeriodAnthropicCli).
    /// 0 = unlimited.
    /// </summary>
    public int AiMonthlyCallCapAnthropicCli { get; set; }

    /// <summary>
    /// GitHub Copilot CLI — maximum call count per period (monthly or daily, based on AiCallCapPeriodCopilotCli).
    /// 0 = unlimited.
    /// </summary>
    public int AiMonthlyCallCapCopilotCli { get; set; }

    /// <summary>
    /// Ollama — maximum call count per period (monthly or daily, based on AiCallCapPeriodOllama).
    /// 0 = unlimited.
    /// </summary>
    public int AiMonthlyCallCapOllama { get; set; }

    /// <summary>
    /// Gemini API — maximum call count per period (monthly or daily, based on AiCallCapPeriodGeminiApi).
    /// 0 = unlimited.
    /// </summary>
    public int AiMonthlyCallCapGeminiApi { get; set; }

    /// <summary>
    /// Gemini CLI — maximum call count per period (monthly or daily, based on AiCallCapPeriodGeminiCli).
    /// 0 = unlimited.
    /// </summary>
    public int AiMonthlyCallCapGeminiCli { get; set; }

    /// <summary>
    /// Anthropic API — maximum requests per 60s sliding window.
    /// 0 = default limit.
    /// </summary>
    public int AiRpmCapAnthropicApi { get; set; }

    /// <summary>
    /// Anthropic CLI — maximum requests per 60s sliding window.
    /// 0 = default limit.
    /// </summary>
    public int AiRpmCapAnthropicCli { get; set; }

    /// <summary>
    /// Copilot CLI — maximum requests per 60s sliding window.
    /// 0 = default limit.
    /// </summary>
    public int AiRpmCapCopilotCli { get; set; }

    /// <summary>
    /// Ollama — maximum requests per 60s sliding window.
    /// 0 = default limit.
    /// </summary>
    public int AiRpmCapOllama { get; set; }

    /// <summary>
    /// Gemini API — maximum requests per 60s sliding window.
    /// 0 = default limit.
    /// </summary>
    public int AiRpmCapGeminiApi { get; set; }

    /// <summary>
    /// Gemini CLI — maximum requests per 60s sliding window.
    /// 0 = default limit.
    /// </summary>
    public int AiRpmCapGeminiCli { get; set; }

    /// <summary>
    /// Anthropic API — daily token budget (input + output combined).
    /// 0 = unlimited.
    /// </summary>
    public int AiDailyTokenCapAnthropicApi { get; set; }

    /// <summary>
    /// Anthropic CLI — daily token budget. 0 = unlimited.
    /// </summary>
    public int AiDailyTokenCapAnthropicCli { get; set; }

    /// <summary>
    /// Copilot CLI — daily token budget. 0 = unlimited.
    /// </summary>
    public int AiDailyTokenCapCopilotCli { get; set; }

    /// <summary>
    /// Ollama — daily token budget. 0 = unlimited.
    /// </summary>
    public int AiDailyTokenCapOllama { get; set; }

    /// <summary>
    /// Gemini API — daily token budget. 0 = unlimited.
    /// </summary>
    public int AiDailyTokenCapGeminiApi { get; set; }

    /// <summary>
    /// Gemini CLI — daily token budget. 0 = unlimited.
    /// </summary>
    public int AiDailyTokenCapGeminiCli { get; set; }

    // ── AI summary ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Per-provider timeout for AI summary generation in seconds.
    /// </summary>
    public int AiSummaryTimeoutSeconds { get; set; } = 30;

    // ── AI playlist curation ───────────────────────────────────────────────────

    /// <summary>
    /// Copilot CLI model to use for AI playlist generation.
    /// Values: "claude-haiku-4.5" (economy), "claude-sonnet-4.5" (standard), "gpt-5.4" (premium).
    /// </summary>
    public string CopilotCliModel { get; set; } = "claude-haiku-4.5";

    /// <summary>
    /// Anthropic API model to use for AI summary generation.
    /// Defaults to Haiku (economy tier) for cost-conscious metadata suggestions.
    /// </summary>
    public string AnthropicApiModel { get; set; } = "claude-haiku-4-5-20251001";

    /// <summary>
    /// Anthropic CLI model override. Empty = use the CLI binary's own default.
    /// </summary>
    public string AnthropicCliModel { get; set; } = "";

    /// <summary>
    /// Gemini API model to use for AI inference.
    /// </summary>
    public string GeminiApiModel { get; set; } = "gemini-2.0-flash";

    /// <summary>
    /// Gemini CLI model override. Empty = use the Gemini CLI binary's own default.
    /// </summary>
    public string GeminiCliModel { get; set; } = "";

    /// <summary>
    /// Period for the Anthropic API call cap ("monthly" or "daily"). Default: "monthly".
    /// </summary>
    public string AiCallCapPeriodAnthropicApi { get; set; } = "monthly";

    /// <summary>
    /// Period for the Anthropic CLI call cap ("monthly" or "daily"). Default: "monthly".
    /// </summary>
    public string AiCallCapPeriodAnthropicCli { get; set; } = "monthly";

    /// <summary>
    /// Period for the Copilot CLI call cap ("monthly" or "daily"). Default: "monthly".
    /// </summary>
    public string AiCallCapPeriodCopilotCli { get; set; } = "monthly";

    /// <summary>
    /// Period for the Ollama call cap ("monthly" or "daily"). Default: "monthly".
    /// </summary>
    public string AiCallCapPeriodOllama { get; set; } = "monthly";

    /// <summary>
    /// Period for the Gemini API call cap ("monthly" or "daily"). Default: "monthly".
    /// </summary>
    public string AiCallCapPeriodGeminiApi { get; set; } = "monthly";

    /// <summary>
    /// Period for the Gemini CLI call cap ("monthly" or "daily"). Default: "monthly".
    /// </summary>
    public string AiCallCapPeriodGeminiCli { get; set; } = "monthly";

    /// <summary>
    /// The track display row limit. Default: 5000.
    /// </summary>
    public int TrackDisplayLimit { get; set; } = 5000;

    /// <summary>
    /// Last-known fixed port for the local Spotify OAuth callback.
    /// Seeded from the most recently used valid port on startup.
    /// </summary>
    public int SpotifyOAuthPort { get; set; } = 8182;

    /// <summary>
    /// When true, volume normalization is applied to playback (ReplayGain-style per-track gain
    /// decoded from track metadata), reducing loudness jumps between songs with different levels.
    /// </summary>
    public bool VolumeNormalizationEnabled { get; set; }

    // ── ReplayGain / Audio effects preferences ──────────────────────────────

    /// <summary>
    /// ReplayGain mode: "off" (no track metadata), "track" (per-track net gain), or
    /// "album" (album-wide net gain).
    /// </summary>
    public string ReplayGainMode { get; set; } = "off";

    /// <summary>
    /// JSON-serialized equalizer settings including preset, custom bands, and enable state.
    /// Null = use default flat preset, EQ disabled.
    /// </summary>
    public string? EqualizerSettingsJson { get; set; }

    // ── Similarity edge weights ───────────────────────────────────────────────

    public double SimilarityWeightGenre { get; set; } = 0.15;
    /// <summary>
    /// Genre, on the unnumbered line above, defaults to 0.15. With it, the defaults add up to 1.10:
    /// 0.15 + 0.13 + 0.11 + 0.11 + six weights at 0.10. Nothing in this class clamps, validates or
    /// rescales these values, so any double can be stored, including zero or a negative.
    /// </summary>
    public double SimilarityWeightMood { get; set; } = 0.13;
    public double SimilarityWeightTempo { get; set; } = 0.11;
    public double SimilarityWeightTone { get; set; } = 0.10;
    public double SimilarityWeightInstrumentation { get; set; } = 0.10;
    public double SimilarityWeightVocalStyle { get; set; } = 0.10;
    public double SimilarityWeightLyricalThemes { get; set; } = 0.10;
    public double SimilarityWeightProductionStyle { get; set; } = 0.10;
    public double SimilarityWeightEra { get; set; } = 0.11;
    public double SimilarityWeightSubgenre { get; set; } = 0.10;

    // ── Favorites export ───────────────────────────────────────────────────────

    public bool FavoritesAutoExportEnabled { get; set; }
    /// <summary>
    /// This is nullable and has no initializer, so a new instance has auto export enabled or
    /// disabled alongside a null path. Readers must handle null even when
    /// FavoritesAutoExportEnabled is true.
    /// </summary>
    public string? FavoritesAutoExportPath { get; set; }
    /// <summary>
    /// This defaults to false.
    /// </summary>
    public bool FavoritesExportUseRelativePaths { get; set; }

    // ── Default organization preferences ───────────────────────────────────────

    public string? DefaultOrganizationTemplate { get; set; }
    /// <summary>
    /// Like the template above, this has no initializer and stays null until set. Readers must
    /// handle either one being null on its own.
    /// </summary>
    public string? DefaultOrganizationBasePath { get; set; }

    // ── OpenAI-compatible provider preferences ───────────────────────────────────

    /// <summary>
    /// Base URL for the OpenAI-compatible provider endpoint.
    /// Default: "http://localhost:1234/v1" (common for local/self-hosted setups).
    /// </summary>
    public string OpenAiCompatibleBaseUrl { get; set; } = "http://localhost:1234/v1";

    /// <summary>
    /// Model identifier to use for inference (e.g., "gpt-4o-mini", "llama3.2:8b").
    /// </summary>
    public string OpenAiCompatibleModel { get; set; } = "gpt-4o-mini";

    /// <summary>
    /// Optional API profile identifier for provider-specific tuning.
    /// </summary>
    public string OpenAiCompatibleProfile { get; set; } = "auto";

    /// <summary>
    /// Monthly call cap for the OpenAI-compatible provider.
    /// 0 = unlimited. Default: 0.
    /// </summary>
    public int AiMonthlyCallCapOpenAiCompatible { get; set; }

    /// <summary>
    /// Per-minute request (RPM) limit for OpenAI-compatible provider.
    /// 0 = default limit. Default: 0.
    /// </summary>
    public int AiRpmCapOpenAiCompatible { get; set; }

    /// <summary>
    /// Daily token budget for the OpenAI-compatible provider.
    /// 0 = unlimited. Default: 0.
    /// </summary>
    public int AiDailyTokenCapOpenAiCompatible { get; set; }

    /// <summary>
    /// Period for OpenAI-compatible call cap ("monthly" or "daily"). Default: "monthly".
    /// </summary>
    public string AiCallCapPeriodOpenAiCompatible { get; set; } = "monthly";

    /// <summary>
    /// When true, the OpenAI-compatible endpoint is asked to deny data collection.
    /// </summary>
    public bool OpenAiCompatibleDenyDataCollection { get; set; }

    /// <summary>
    /// Master kill-switch for all automated AI background processing.
    /// Global, not per-provider.
    /// </summary>
    public bool ForcedOfflineMode { get; set; }

    /// <summary>
    /// AI batch schedule mode. Values: continuous, windowed, idle-only, given-days.
    /// </summary>
    public string AiProcessingScheduleMode { get; set; } = "continuous";

    /// <summary>
    /// Windowed mode start time (HH:mm, local time).
    /// </summary>
    public string AiProcessingWindowStart { get; set; } = "22:00";

    /// <summary>
    /// Windowed mode end time (HH:mm, local time).
    /// </summary>
    public string AiProcessingWindowEnd { get; set; } = "06:00";

    /// <summary>
    /// Songs per AI batch for continuous mode. Default: 25.
    /// </summary>
    public int AiBatchSize { get; set; } = 25;

    /// <summary>
    /// Delay between AI batches in milliseconds. Default: 1000.
    /// </summary>
    public int AiBatchInterBatchDelayMs { get; set; } = 1000;

    /// <summary>
    /// Maximum concurrent AI calls. Default: 3.
    /// </summary>
    public int AiMaxConcurrency { get; set; } = 3;

    // ── Remote server + mDNS preferences ───────────────────────────────────────

    /// <summary>
    /// Whether the remote HTTP/WS server should be running.
    /// Independent of forced offline mode (the server is a different integration).
    /// </summary>
    public bool RemoteServerEnabled { get; set; }

    /// <summary>
    /// Bind mode for the remote server. One of:
    /// "Loopback" (127.0.0.1+::1), "LAN" (osDefault), "AllInterfaces" (0.0.0.0), "Custom".
    /// </summary>
    public string RemoteServerBindMode { get; set; } = "Loopback";

    /// <summary>
    /// TCP port for the remote server. Default: 5734.
    /// </summary>
    public int RemoteServerPort { get; set; } = 5734;

    /// <summary>
    /// TLS mode for the remote server. One of:
    /// "Disabled" (plain HTTP), "Dev" (dev-cert), "UserCert" (PKCS#12 file).
    /// </summary>
    public string? RemoteServerTlsMode { get; set; }

    /// <summary>
    /// File path to PKCS#12 certificate (for TlsMode = "UserCert").
    /// Null for other modes.
    /// </summary>
    public string? RemoteServerUserCertPath { get; set; }

    /// <summary>
    /// Optional SecurePasswordStore ref for the cert password (TlsMode = "UserCert").
    /// Null if the cert has no password.
    /// </summary>
    public string? RemoteServerUserCertPasswordRef { get; set; }

    /// <summary>
    /// When true, trust X-Forwarded-* headers from configured reverse proxies.
    /// </summary>
    public bool RemoteServerTrustForwardedHeaders { get; set; }

    /// <summary>
    /// Comma-separated list of trusted proxy network addresses (e.g. "10.0.0.0/8, 192.168.1.0/24").
    /// Only consulted when RemoteServerTrustForwardedHeaders is true.
    /// </summary>
    public string? RemoteServerForwardedHeadersKnownNetworks { get; set; }

    /// <summary>
    /// Optional override for public endpoint shared in paired beacons.
    /// When null, auto-derived from bind address + port.
    /// </summary>
    public string? RemoteServerPublicEndpoint { get; set; }

    /// <summary>
    /// Whether the mDNS beacon should advertise this server on the LAN.
    /// </summary>
    public bool RemoteServerAdvertiseMdns { get; set; } = true;

    /// <summary>
    /// Saved connection mode, restored on app restart.
    /// "Local" = use local database. "Remote" = connect to saved endpoint.
    /// </summary>
    public string ConnectionMode { get; set; } = "Local";

    // ── Metadata ──────────────────────────────────────────────────────────────

    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Unlike the fields named with Utc, neither the name nor the type fixes the DateTime kind
    /// here. A new instance holds DateTime.MinValue in both timestamps until they are assigned.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}
