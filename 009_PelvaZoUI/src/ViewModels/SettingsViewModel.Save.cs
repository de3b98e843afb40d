/*
 * Saves the settings form in one pass: it writes secrets to the credential store, copies form
 * values onto the preferences row and the metadata-source rows, commits them, then pushes the new
 * values to live services such as background tasks, the remote server and audio output. The steps
 * run in a fixed order: secret storage and field clearing come before any database work, and the
 * confirmation dialog result is carried in locals so the bulk auto-accept starts only after the
 * commit. `_snapshot` holds the values from the last load or save and is the baseline for spotting
 * changes; it is rebuilt at the end of each successful save. Two smaller commands raise the cancel
 * event and write approved enrichments to files with progress.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services;
using PelvaZo.Services.Maintenance;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services.Playback;
using PelvaZo.UI.Services;
using Microsoft.Extensions.Logging;
using PelvaZo.Remote.Server;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Errors are reported through `StatusMessage` rather than thrown. Secrets are stored and their
    /// input fields cleared before the database validation runs, so a later validation failure
    /// still leaves those secrets saved and the boxes showing "[saved]".
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync(CancellationToken ct = default)
    {
        // This check runs before `IsSaving` is set, so an invalid public endpoint returns early
        // with nothing stored and no saving state to reset.
        if (!RemotePairingEndpoint.IsValidPublicEndpoint(RemoteServerPublicEndpoint))
        {
            StatusMessage = "Public pairing URL must be an HTTPS origin without a path, query, or credentials.";
            return;
        }

        IsSaving = true;
        StatusMessage = string.Empty;

        try
        {
            // These locals carry the confirmation dialog's answer and the pending count out of the
            // preferences block. That lets the bulk auto-accept start only after the save has been
            // committed.
            var shouldAutoAcceptExistingPending = false;
            var requestedAutoAcceptPendingItemCount = 0;
            // The Last.fm service is optional; when it is null, scrobbling and Last.fm keys are
            // not saved here. The Last.fm key goes through this service, not through
            // `_credentials`.
            if (_lastFmAccounts is not null)
            {
                await _lastFmAccounts.SaveSettingsAsync(EnableLastFmScrobbling, LastFmApiKey, LastFmSharedSecret, ct);
            }

            // The credential writes run on a thread-pool thread so the caller's thread is not
            // blocked. A blank field is skipped, so leaving a box empty keeps whatever secret was
            // stored before, rather than erasing it. Every secret is stored under the same
            // `CredentialUser`.
            await Task.Run(() =>
            {
                if (!string.IsNullOrWhiteSpace(GeniusToken))
                    _credentials.StoreCredential(GeniusResource, CredentialUser, GeniusToken);
                if (!string.IsNullOrWhiteSpace(DiscogsToken))
                    _credentials.StoreCredential(DiscogsResource, CredentialUser, DiscogsToken);
                if (!string.IsNullOrWhiteSpace(AcoustIdApiKey))
                    _credentials.StoreCredential(AcoustIdResource, CredentialUser, AcoustIdApiKey);
                if (!string.IsNullOrWhiteSpace(TheAudioDbApiKey))
                    _credentials.StoreCredential(TheAudioDbResource, CredentialUser, TheAudioDbApiKey);
                if (!string.IsNullOrWhiteSpace(AnthropicApiKey))
                    _credentials.StoreCredential(AnthropicResource, CredentialUser, AnthropicApiKey);
                if (!string.IsNullOrWhiteSpace(GeminiApiKey))
                    _credentials.StoreCredential(GeminiResource, CredentialUser, GeminiApiKey);
                if (!string.IsNullOrWhiteSpace(OpenAiCompatibleApiKey))
                    _credentials.StoreCredential(OpenAiCompatibleResource, CredentialUser, OpenAiCompatibleApiKey);
                if (!string.IsNullOrWhiteSpace(SpotifyClientId))
                    _credentials.StoreCredential(SpotifyClientIdResource, CredentialUser, SpotifyClientId);
            });

            // Once stored, each non-blank secret is wiped from its bound property and its status
            // set to "[saved]". A blank field keeps its current status text. The same condition as
            // the store step decides which fields count as saved.
            if (!string.IsNullOrWhiteSpace(LastFmApiKey)) { LastFmApiKey = string.Empty; LastFmKeyStatus = "[saved]"; }
            if (!string.IsNullOrWhiteSpace(GeniusToken)) { GeniusToken = string.Empty; GeniusKeyStatus = "[saved]"; }
            if (!string.IsNullOrWhiteSpace(DiscogsToken)) { DiscogsToken = string.Empty; DiscogsKeyStatus = "[saved]"; }
            if (!string.IsNullOrWhiteSpace(AcoustIdApiKey)) { AcoustIdApiKey = string.Empty; AcoustIdKeyStatus = "[saved]"; }
            if (!string.IsNullOrWhiteSpace(TheAudioDbApiKey)) { TheAudioDbApiKey = string.Empty; TheAudioDbKeyStatus = "[saved]"; }
            if (!string.IsNullOrWhiteSpace(AnthropicApiKey)) { AnthropicApiKey = string.Empty; AnthropicKeyStatus = "[saved]"; }
            if (!string.IsNullOrWhiteSpace(GeminiApiKey)) { GeminiApiKey = string.Empty; GeminiKeyStatus = "[saved]"; }
            if (!string.IsNullOrWhiteSpace(OpenAiCompatibleApiKey)) { OpenAiCompatibleApiKey = string.Empty; OpenAiCompatibleKeyStatus = "[saved]"; }
            if (!string.IsNullOrWhiteSpace(SpotifyClientId)) { SpotifyClientId = string.Empty; SpotifyClientIdStatus = "[saved]"; }

            await using var db = await _contextFactory.CreateDbContextAsync(ct);

            // Only the row with the lowest Id is edited. If no row exists, the whole preferences
            // block is skipped, but the metadata-source toggles are still saved.
            var prefs = await db.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
            var scheduleBefore = prefs is null
                ? null
                : SchedulePreferencesSnapshot.Capture(prefs);
            if (prefs is not null)
            {
                // These throws are caught by the outer handler, which shows "Error saving
                // settings: " plus the message. No database change is committed because the save
                // call is never reached. Both checks apply only when backups are being enabled.
                if (EnableAutomatedDatabaseBackups && string.IsNullOrWhiteSpace(AutomatedDatabaseBackupFolder))
                {
                    throw new InvalidOperationException("Choose a backup folder before enabling automated database backups.");
                }
                if (EnableAutomatedDatabaseBackups && !TimeOnly.TryParse(AutomatedDatabaseBackupTime, out _))
                {
                    throw new InvalidOperationException("Enter the automated backup time in HH:mm format.");
                }

                // The dialog appears only when auto-accept changes from off at the last save to on
                // now, and something is pending. With 1 item the text reads "There is 1 item...
                // auto-accept it now?"; with 1500 it reads "There are 1,500 items" (N0 formatting
                // depends on culture). Only the answer is recorded here.
                if (!_snapshot.AutoAccept && AutoAcceptEnabled)
                {
                    var pendingCount = await _pendingEnrichmentBulkAcceptanceService.GetPendingItemCountAsync(ct);
                    if (pendingCount > 0)
                    {
                        requestedAutoAcceptPendingItemCount = pendingCount;
                        shouldAutoAcceptExistingPending = await _confirmationDialogService.ConfirmAsync(
                            $"There {(pendingCount == 1 ? "is" : "are")} {pendingCount:N0} item{(pendingCount == 1 ? string.Empty : "s")} in the Review Pending queue.\n\nDo you want to auto-accept {(pendingCount == 1 ? "it" : "all pending items")} now?",
                            "Auto-Accept Pending Review Items");
                    }
                }

                prefs.EnableMetadataAutoAccept         = AutoAcceptEnabled;
                prefs.AutoEnrichOnScan                 = AutoEnrichOnScan;
                prefs.WriteEnrichedMetadataToFiles     = WriteEnrichedMetadataToFiles;
                prefs.DownloadArtworkFromExternalSources = DownloadArtworkFromExternalSources;
                prefs.SyncArtworkToMusicFolders        = SyncArtworkToMusicFolders;
                prefs.SyncArtworkToNfoFiles            = SyncArtworkToNfoFiles;
                prefs.Theme                            = SelectedTheme;
                ApplyBaseSettingsTo(prefs);
                prefs.SemanticTagProvider              = SemanticTagProvider;
                prefs.OllamaBaseUrl                    = OllamaBaseUrl;
                prefs.OllamaMetadataSuggestionModel    = OllamaMetadataSuggestionModel;
                prefs.CopilotCliModel                  = CopilotCliModel;
                prefs.AnthropicApiModel                = AnthropicApiModel;
                prefs.AnthropicCliModel                = AnthropicCliModel;
                prefs.GeminiApiModel                   = GeminiApiModel;
                prefs.GeminiCliModel                   = GeminiCliModel;
                prefs.OpenAiCompatibleBaseUrl          = OpenAiCompatibleBaseUrl;
                prefs.OpenAiCompatibleModel            = OpenAiCompatibleModel;
                prefs.OpenAiCompatibleProfile          = OpenAiCompatibleProfile;
                prefs.OpenAiCompatibleDenyDataCollection = OpenAiCompatibleDenyDataCollection;
                prefs.AiMonthlyCallCapAnthropicApi     = AiMonthlyCallCapAnthropicApi;
                prefs.AiMonthlyCallCapAnthropicCli     = AiMonthlyCallCapAnthropicCli;
                prefs.AiMonthlyCallCapCopilotCli       = AiMonthlyCallCapCopilotCli;
                prefs.AiMonthlyCallCapOllama           = AiMonthlyCallCapOllama;
                prefs.AiMonthlyCallCapGeminiApi        = AiMonthlyCallCapGeminiApi;
                prefs.AiMonthlyCallCapGeminiCli        = AiMonthlyCallCapGeminiCli;
                prefs.AiMonthlyCallCapOpenAiCompatible = AiMonthlyCallCapOpenAiCompatible;
                prefs.AiCallCapPeriodAnthropicApi      = AiCallCapPeriodAnthropicApi;
                prefs.AiCallCapPeriodAnthropicCli      = AiCallCapPeriodAnthropicCli;
                prefs.AiCallCapPeriodCopilotCli        = AiCallCapPeriodCopilotCli;
                prefs.AiCallCapPeriodOllama            = AiCallCapPeriodOllama;
                prefs.AiCallCapPeriodGeminiApi         = AiCallCapPeriodGeminiApi;
                prefs.AiCallCapPeriodGeminiCli         = AiCallCapPeriodGeminiCli;
                prefs.AiCallCapPeriodOpenAiCompatible  = AiCallCapPeriodOpenAiCompatible;
                prefs.AiRpmCapAnthropicApi             = AiRpmCapAnthropicApi;
                prefs.AiRpmCapAnthropicCli             = AiRpmCapAnthropicCli;
                prefs.AiRpmCapCopilotCli               = AiRpmCapCopilotCli;
                prefs.AiRpmCapOllama                   = AiRpmCapOllama;
                prefs.AiRpmCapGeminiApi                = AiRpmCapGeminiApi;
                prefs.AiRpmCapGeminiCli                = AiRpmCapGeminiCli;
                prefs.AiRpmCapOpenAiCompatible         = AiRpmCapOpenAiCompatible;
                prefs.AiDailyTokenCapAnthropicApi      = AiDailyTokenCapAnthropicApi;
                prefs.AiDailyTokenCapAnthropicCli      = AiDailyTokenCapAnthropicCli;
                prefs.AiDailyTokenCapCopilotCli        = AiDailyTokenCapCopilotCli;
                prefs.AiDailyTokenCapOllama            = AiDailyTokenCapOllama;
                prefs.AiDailyTokenCapGeminiApi         = AiDailyTokenCapGeminiApi;
                prefs.AiDailyTokenCapGeminiCli         = AiDailyTokenCapGeminiCli;
                prefs.AiDailyTokenCapOpenAiCompatible  = AiDailyTokenCapOpenAiCompatible;
                prefs.AiSummaryTimeoutSeconds          = AiSummaryTimeoutSeconds;
                prefs.AiProcessingScheduleMode         = AiProcessingScheduleMode;
                prefs.AiProcessingWindowStart          = AiProcessingWindowStart;
                prefs.AiProcessingWindowEnd            = AiProcessingWindowEnd;
                prefs.AiBatchSize                      = Math.Clamp(AiBatchSize, 5, 250);
                prefs.AiBatchInterBatchDelayMs         = Math.Clamp(AiBatchInterBatchDelayMs, 0, 60000);
                prefs.AiMaxConcurrency                 = Math.Clamp(AiMaxConcurrency, 1, 25);
                prefs.SimilarityComputationSchedule    = SimilarityComputationSchedule;
                prefs.SimilarityComputationTime        = SimilarityComputationTime;
                prefs.EnableAiMetadataSuggestions      = EnableAiMetadataSuggestions;
                prefs.EnableSemanticSearch             = EnableSemanticSearch;
                prefs.AiMetadataSuggestMoods           = AiMetadataSuggestMoods;
                prefs.AiMetadataSuggestThemes          = AiMetadataSuggestThemes;
                prefs.AiMetadataSuggestInstruments     = AiMetadataSuggestInstruments;
                prefs.UseConfidenceAwareGeniusThemes   = UseConfidenceAwareGeniusThemes;
                prefs.UseTransientGeniusAnnotationsForThemes = UseTransientGeniusAnnotationsForThemes;
                prefs.EnableAutomatedDatabaseBackups   = EnableAutomatedDatabaseBackups;
                prefs.AutomatedDatabaseBackupFolder    = string.IsNullOrWhiteSpace(AutomatedDatabaseBackupFolder) ? null : AutomatedDatabaseBackupFolder.Trim();
                // The rotation count is at least 1, so an entered 0 or a negative number saves as
                // 1.
                prefs.AutomatedDatabaseBackupRotationCount = Math.Max(1, AutomatedDatabaseBackupRotationCount);
                prefs.AutomatedDatabaseBackupSchedule  = AutomatedDatabaseBackupSchedule;
                prefs.AutomatedDatabaseBackupTime      = AutomatedDatabaseBackupTime;
                // The day of week is kept within 0–6 and the day of month within 1–28. With 28 as
                // the highest value, the chosen day exists in every month, including February.
                prefs.AutomatedDatabaseBackupDayOfWeek = Math.Clamp(AutomatedDatabaseBackupDayOfWeek, 0, 6);
                prefs.AutomatedDatabaseBackupDayOfMonth = Math.Clamp(AutomatedDatabaseBackupDayOfMonth, 1, 28);
                // The schedule anchor is reset whenever any backup schedule field differs from the
                // last saved snapshot. Schedule and time are compared case-insensitively, so
                // changing "Daily" to "daily" does not count as a change. The day fields are
                // compared before clamping.
                if (_snapshot.AutoDbBackupsEnabled != EnableAutomatedDatabaseBackups ||
                    !string.Equals(_snapshot.AutoDbBackupSchedule, AutomatedDatabaseBackupSchedule, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(_snapshot.AutoDbBackupTime, AutomatedDatabaseBackupTime, StringComparison.OrdinalIgnoreCase) ||
                    _snapshot.AutoDbBackupDayOfWeek != AutomatedDatabaseBackupDayOfWeek ||
                    _snapshot.AutoDbBackupDayOfMonth != AutomatedDatabaseBackupDayOfMonth)
                {
                    prefs.AutomatedDatabaseBackupScheduleAnchorUtc = DateTime.UtcNow;
                    // Only the change from disabled to enabled clears the last-run time and shows
                    // "Never". Disabling backups, or changing only the timing, moves the anchor
                    // and leaves the last run as it was.
                    if (_snapshot.AutoDbBackupsEnabled != EnableAutomatedDatabaseBackups && EnableAutomatedDatabaseBackups)
                    {
                        prefs.AutomatedDatabaseBackupLastRunUtc = null;
                        AutomatedDatabaseBackupLastRun = "Never";
                    }
                }
                prefs.EnrichmentRescanSchedule         = EnrichmentRescanSchedule;
                prefs.EnrichmentRescanTime             = EnrichmentRescanTime;
                // This uses the same change rule as the backup schedule: a case-insensitive
                // difference from the snapshot in schedule or time restarts the rescan anchor.
                if (!string.Equals(_snapshot.EnrichRescanSchedule, EnrichmentRescanSchedule, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(_snapshot.EnrichRescanTime, EnrichmentRescanTime, StringComparison.OrdinalIgnoreCase))
                {
                    prefs.EnrichmentRescanScheduleAnchorUtc = DateTime.UtcNow;
                }
                prefs.AudioOutputDeviceId              = SelectedOutputDeviceId;
                prefs.AudioOutputExclusive             = AudioOutputExclusive;
                prefs.AudioOutputChannels              = AudioOutputChannels;
                prefs.AudioBufferLatencyMs             = AudioBufferLatencyMs;
                prefs.AudioBufferCount                 = AudioBufferCount;
                prefs.VolumeNormalizationEnabled       = VolumeNormalizationEnabled;
                prefs.FavoritesAutoExportEnabled = FavoritesAutoExportEnabled;
                prefs.FavoritesAutoExportPath = string.IsNullOrWhiteSpace(FavoritesAutoExportPath)
                    ? null
                    : FavoritesAutoExportPath.Trim();
                prefs.FavoritesExportUseRelativePaths = FavoritesExportUseRelativePaths;
                // The Spotify callback port is kept within 1024–65535, so 80 saves as 1024. The
                // remote server port below only has to fall within 1–65535.
                prefs.SpotifyOAuthPort = Math.Clamp(SpotifyOAuthPort, 1024, 65535);
                prefs.RemoteServerEnabled = RemoteServerEnabled;
                prefs.RemoteServerBindMode = RemoteServerBindMode;
                prefs.RemoteServerPort = Math.Clamp(RemoteServerPort, 1, 65535);
                prefs.RemoteServerAdvertiseMdns = RemoteServerAdvertiseMdns;
                prefs.RemoteServerTlsMode = RemoteServerTlsMode;
                prefs.RemoteServerUserCertPath = string.IsNullOrWhiteSpace(RemoteServerUserCertPath) ? null : RemoteServerUserCertPath.Trim();
                if (!string.IsNullOrWhiteSpace(RemoteServerUserCertPath))
                {
                    prefs.RemoteServerUserCertPasswordRef = "user-cert";
                }
                prefs.RemoteServerTrustForwardedHeaders = RemoteServerTrustForwardedHeaders;
                prefs.RemoteServerForwardedHeadersKnownNetworks = string.IsNullOrWhiteSpace(RemoteServerForwardedHeadersKnownNetworks)
                    ? null
                    : RemoteServerForwardedHeadersKnownNetworks;
                prefs.RemoteServerPublicEndpoint = string.IsNullOrWhiteSpace(RemoteServerPublicEndpoint)
                    ? null
                    : RemoteServerPublicEndpoint.Trim().TrimEnd('/');
                // Offline mode is applied through the connectivity service right away, before the
                // commit, and only when it differs from the snapshot. It is not copied onto the
                // preferences row here.
                if (_snapshot.ForcedOfflineMode != ForcedOfflineMode)
                {
                    await _connectivityService.SetForcedOfflineModeAsync(ForcedOfflineMode, ct);
                }
                prefs.SimilarityWeightGenre            = SimilarityWeightGenre;
                prefs.SimilarityWeightMood             = SimilarityWeightMood;
                prefs.SimilarityWeightTempo            = SimilarityWeightTempo;
                prefs.SimilarityWeightTone             = SimilarityWeightTone;
                prefs.SimilarityWeightInstrumentation  = SimilarityWeightInstrumentation;
                prefs.SimilarityWeightVocalStyle       = SimilarityWeightVocalStyle;
                prefs.SimilarityWeightLyricalThemes    = SimilarityWeightLyricalThemes;
                prefs.SimilarityWeightProductionStyle  = SimilarityWeightProductionStyle;
                prefs.SimilarityWeightEra              = SimilarityWeightEra;
                prefs.SimilarityWeightSubgenre         = SimilarityWeightSubgenre;
                prefs.UpdatedAt                        = DateTime.UtcNow;
            }

            // Every source row is loaded. Names are matched exactly and case-sensitively against
            // the lowercase names listed here. An unrecognized name keeps its enabled flag but
            // still gets a new `UpdatedAt`.
            foreach (var source in await db.MetadataSourcesConfigs.ToListAsync(ct))
            {
                source.IsEnabled = source.SourceName switch
                {
                    "musicbrainz"   => MusicBrainzEnabled,
                    "acousticbrainz"=> AcousticBrainzEnabled,
                    "lastfm"        => LastFmEnabled,
                    "genius"        => GeniusEnabled,
                    "discogs"       => DiscogsEnabled,
                    "acoustid"      => AcoustIdEnabled,
                    "theaudiodb"    => TheAudioDbEnabled,
                    _ => source.IsEnabled,
                };
                source.UpdatedAt = DateTime.UtcNow;
            }

            if (prefs is not null)
            {
                // This runs after all preference edits and before the commit, so the captured
                // before-state is compared with the final values. `scheduleBefore` is null only
                // when `prefs` is null.
                scheduleBefore?.ApplyChanges(prefs, DateTime.UtcNow);
            }

            // The context's save method is passed in as a delegate, so the commit for every change
            // above happens inside `PersistFavoritesSettingsAsync`.
            await PersistFavoritesSettingsAsync(db.SaveChangesAsync, ct);

            // The background task service is optional. It is told to apply settings only after the
            // commit has finished.
            if (_backgroundTasks is not null)
            {
                await _backgroundTasks.ApplySettingsAsync(ct);
            }

            // Remote server failures are handled here on their own. They are logged and shown in
            // `RemoteServerStatus`, but the save still counts as successful: the data is already
            // committed, the remaining steps run, and the snapshot is updated.
            try
            {
                // The live options are built from the same properties, with the same clamping and
                // trimming, as the stored preferences. The bind mode and TLS mode strings are
                // converted by the parse helpers. The status and certificate fingerprint are
                // refreshed only if applying succeeds.
                await _remoteServerController.ApplyAsync(o =>
                {
                    o.Enabled = RemoteServerEnabled;
                    o.BindMode = RemoteServerPreferences.ParseBindMode(RemoteServerBindMode);
                    o.Port = Math.Clamp(RemoteServerPort, 1, 65535);
                    o.AdvertiseMdns = RemoteServerAdvertiseMdns;
                    o.TlsMode = RemoteServerPreferences.ParseTlsMode(RemoteServerTlsMode);
                    o.UserCertPath = string.IsNullOrWhiteSpace(RemoteServerUserCertPath) ? null : RemoteServerUserCertPath.Trim();
                    o.UserCertPasswordRef = string.IsNullOrWhiteSpace(RemoteServerUserCertPath) ? null : "user-cert";
                    o.TrustForwardedHeaders = RemoteServerTrustForwardedHeaders;
                    o.ForwardedHeadersKnownNetworks = SplitNetworks(RemoteServerForwardedHeadersKnownNetworks).ToList();
                    o.PublicEndpoint = string.IsNullOrWhiteSpace(RemoteServerPublicEndpoint) ? null : RemoteServerPublicEndpoint.Trim().TrimEnd('/');
                }, ct);
                UpdateRemoteServerStatus();
                await RefreshCertificateFingerprintAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to apply remote server settings.");
                RemoteServerStatus = "Remote server error: " + ex.Message;
            }

            // The folder box is refreshed with its saved, trimmed form. It becomes empty when the
            // folder was blank or no preferences row exists.
            AutomatedDatabaseBackupFolder = prefs?.AutomatedDatabaseBackupFolder ?? string.Empty;

            // The bulk auto-accept starts only after the commit and only if the user confirmed. If
            // the service reports a count of 0 while starting, the count gathered for the dialog
            // is shown instead; for example, 0 reported and 12 counted shows "Auto-accepting 12
            // pending review items". Any status not listed leaves `StatusMessage` empty, so the
            // default message is used.
            if (shouldAutoAcceptExistingPending)
            {
                var autoAcceptStart = await _pendingEnrichmentBulkAcceptanceService.StartAutoAcceptAllPendingAsync(
                    WriteEnrichedMetadataToFiles,
                    ct);
                switch (autoAcceptStart.Status)
                {
                    case PendingEnrichmentAutoAcceptStartStatus.Started:
                        var queuedCount = autoAcceptStart.PendingItemCount > 0
                            ? autoAcceptStart.PendingItemCount
                            : requestedAutoAcceptPendingItemCount;
                        _notificationService.Show(
                            $"Auto-accepting {queuedCount:N0} pending review item{(queuedCount == 1 ? string.Empty : "s")} in the background.");
                        StatusMessage = $"Settings saved. Auto-accepting {queuedCount:N0} pending review item{(queuedCount == 1 ? string.Empty : "s")} in the background.";
                        break;

                    case PendingEnrichmentAutoAcceptStartStatus.AlreadyRunning:
                        StatusMessage = "Settings saved. Pending review auto-accept is already running in the background.";
                        break;

                    case PendingEnrichmentAutoAcceptStartStatus.NoPendingItems:
                        StatusMessage = "Settings saved. No pending review items remained to auto-accept.";
                        break;
                }
            }

            // The in-memory audio output settings are updated after the database save, using the
            // values exactly as entered.
            _audioOutputSettings.DeviceId               = SelectedOutputDeviceId;
            _audioOutputSettings.Exclusive              = AudioOutputExclusive;
            _audioOutputSettings.Channels               = AudioOutputChannels;
            _audioOutputSettings.DesiredLatency         = AudioBufferLatencyMs;
            _audioOutputSettings.NumberOfBuffers        = AudioBufferCount;

            if (string.IsNullOrEmpty(StatusMessage))
                StatusMessage = "Settings saved.";

            _snapshot = new Snapshot(
                SelectedTheme, AutoAcceptEnabled, AutoEnrichOnScan, WriteEnrichedMetadataToFiles,
                DownloadArtworkFromExternalSources, SyncArtworkToMusicFolders, SyncArtworkToNfoFiles,
                NotifyOnTrackChange, NotifyOnScanComplete, NotifyOnEnrichComplete, NotifyOnError,
                MinimizeToTray, CloseToTray, ShowVisualizer, ShowWaveform,
                DefaultShuffle, DefaultRepeatMode, DefaultCrossfadeEnabled, DefaultCrossfadeDurationMs, DefaultTrackTransition, ReplayGainMode,
                SuppressDoubleClickResetPrompt,
                TrackActiveSongInQueue, TrackActiveSongInLibrary, AlwaysRevealPlayingSongInLibrary,
                EnableAiMetadataSuggestions, EnableSemanticSearch,
                AiMetadataSuggestMoods, AiMetadataSuggestThemes, AiMetadataSuggestInstruments,
                UseConfidenceAwareGeniusThemes, UseTransientGeniusAnnotationsForThemes,
                EnableAutomatedDatabaseBackups, AutomatedDatabaseBackupFolder, AutomatedDatabaseBackupRotationCount,
                AutomatedDatabaseBackupSchedule, AutomatedDatabaseBackupTime,
                AutomatedDatabaseBackupDayOfWeek, AutomatedDatabaseBackupDayOfMonth,
                EnrichmentRescanSchedule, EnrichmentRescanTime,
                OllamaBaseUrl, OllamaMetadataSuggestionModel,
                CopilotCliModel, AnthropicApiModel, AnthropicCliModel,
                GeminiApiModel, GeminiCliModel,
                OpenAiCompatibleBaseUrl, OpenAiCompatibleModel, OpenAiCompatibleProfile, OpenAiCompatibleDenyDataCollection,
                AiMonthlyCallCapAnthropicApi, AiMonthlyCallCapAnthropicCli,
                AiMonthlyCallCapCopilotCli, AiMonthlyCallCapOllama,
                AiMonthlyCallCapGeminiApi, AiMonthlyCallCapGeminiCli,
                AiMonthlyCallCapOpenAiCompatible, AiSummaryTimeoutSeconds,
                AiCallCapPeriodAnthropicApi, AiCallCapPeriodAnthropicCli,
                AiCallCapPeriodCopilotCli, AiCallCapPeriodOllama,
                AiCallCapPeriodGeminiApi, AiCallCapPeriodGeminiCli,
                AiCallCapPeriodOpenAiCompatible,
                AiRpmCapAnthropicApi, AiRpmCapAnthropicCli,
                AiRpmCapCopilotCli, AiRpmCapOllama,
                AiRpmCapGeminiApi, AiRpmCapGeminiCli,
                AiRpmCapOpenAiCompatible,
                AiDailyTokenCapAnthropicApi, AiDailyTokenCapAnthropicCli,
                AiDailyTokenCapCopilotCli, AiDailyTokenCapOllama,
                AiDailyTokenCapGeminiApi, AiDailyTokenCapGeminiCli,
                AiDailyTokenCapOpenAiCompatible,
                MusicBrainzEnabled, AcousticBrainzEnabled, LastFmEnabled,
                GeniusEnabled, DiscogsEnabled, AcoustIdEnabled, TheAudioDbEnabled,
                SelectedOutputDeviceId, AudioOutputExclusive, AudioOutputChannels,
                AudioBufferLatencyMs, AudioBufferCount, VolumeNormalizationEnabled,
                EnableLastFmScrobbling,
                FavoritesAutoExportEnabled, FavoritesAutoExportPath, FavoritesExportUseRelativePaths,
                ForcedOfflineMode,
                AiProcessingScheduleMode, AiProcessingWindowStart, AiProcessingWindowEnd,
                AiBatchSize, AiBatchInterBatchDelayMs, AiMaxConcurrency);
            _savedRemoteServerPublicEndpoint = RemoteServerPublicEndpoint;

            // `Saved` is raised only when the whole try block finishes, including when only the
            // remote server step failed.
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // This catches the validation throws, database and service failures, and also
            // `OperationCanceledException` from the token, which is reported as an ordinary error
            // message.
            _logger.LogError(ex, "Failed to save settings");
            StatusMessage = $"Error saving settings: {ex.Message}";
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Cancelling only raises the event; no property values are reverted here.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private async Task WriteAllAcceptedToFilesAsync(CancellationToken ct = default)
    {
        // While this runs, `IsWritingToFiles` is true. It is reset in the `finally` block whether
        // the write succeeds, is cancelled or fails.
        IsWritingToFiles = true;
        WriteToFilesStatus = "Writing...";
        try
        {
            var done = 0;
            // `Progress<int>` captures the current synchronization context when it is created.
            // When created on the UI thread, each report updates the status text on that thread.
            var progress = new System.Progress<int>(n =>
            {
                done = n;
                WriteToFilesStatus = $"Writing... ({n} processed)";
            });
            var result = await _enrichmentService.WriteApprovedEnrichmentsToFilesAsync(progress, ct);
            // For example, 40 succeeded and 0 failed shows "Done — 40 file(s) updated."; 38
            // succeeded and 2 failed shows "Done — 38 updated, 2 failed."
            WriteToFilesStatus = result.Failed == 0
                ? $"Done — {result.Succeeded} file(s) updated."
                : $"Done — {result.Succeeded} updated, {result.Failed} failed.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler, so it shows "Cancelled." and is
            // not logged as an error.
            WriteToFilesStatus = "Cancelled.";
        }
        catch (Exception ex)
        {
            // Any other failure is logged and its message shown. Files already written before the
            // failure are not rolled back here.
            _logger.LogError(ex, "WriteAllAcceptedToFiles failed");
            WriteToFilesStatus = $"Error: {ex.Message}";
        }
        finally
        {
            IsWritingToFiles = false;
        }
    }
}
