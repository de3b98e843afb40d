using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using PelvaZo.UI.Avalonia.Views;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// Avalonia-specific settings screen. The audio / library / query /
/// backup logic is inherited from <see cref="SettingsViewModelBase"/>;
/// this class adds the Avalonia-only flows (native file pickers,
/// file-dialog browses, the at-a-glance cards that need to round-trip
/// through DI) — and overrides the save flow to also write the
/// non-Domain-entity UI prefs the base doesn't know about.
/// </summary>
public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Snapshot of every editable field at the moment the VM finished
    /// loading. <see cref="IsDirty"/> compares the current field values
    /// against this record so clicking Save with nothing changed can
    /// skip the write + the restart prompt.
    /// </summary>
    private partial record struct Snapshot(
        string Theme, bool AutoAccept, bool AutoEnrich, bool WriteToFiles, bool DownloadArtwork,
        bool SyncArtworkFolders, bool SyncArtworkNfo,
        bool NotifyTrack, bool NotifyScan, bool NotifyEnrich, bool NotifyError,
        bool MinTray, bool CloseTray,
        bool Visualizer, bool Waveform,
        bool DefaultShuffle, RepeatMode DefaultRepeat,
        bool CrossfadeEnabled, int CrossfadeDurationMs, string TrackTransition, string ReplayGainMode,
        bool SuppressReset,
        bool TrackActiveSongInQueue, bool TrackActiveSongInLibrary,
        bool AlwaysRevealPlayingSongInLibrary,
        bool AiMetadataEnabled, bool SemanticSearchEnabled,
        // Per-field-pass enables and AI backend
        // authentication. Included in the snapshot so SaveAsync
        // detects flips of these toggles and rebuilds the enrich
        // ServiceProvider — without it, e.g. enabling Suggested
        // Themes wouldn't actually take effect until restart.
        // Equality participates the same way every other bool does;
        // no behaviour change, just visibility to the dirty check.
        bool AiSuggestMoods, bool AiSuggestThemes, bool AiSuggestInstruments,
        bool GeniusConfidenceThemes, bool GeniusAnnotationThemes,
        // Dynamic Backup: auto DB image on-switch + scheduled verified
        // image/DB backup.
        bool AutoDbBackupsEnabled, string AutoDbBackupFolder, int AutoDbBackupRotationCount,
        string AutoDbBackupSchedule, string AutoDbBackupTime, int AutoDbBackupDayOfWeek, int AutoDbBackupDayOfMonth,
        // Scheduled library/source-file rescan (LibraryHostedService).
        string EnrichRescanSchedule, string EnrichRescanTime,
        string OllamaUrl, string OllamaMetadataModel, string CopilotCliModel, string AnthropicApiModel, string AnthropicCliModel,
        // Free-tier cloud providers (Google AI Studio + OpenAI-compatible).
        string GeminiApiModel, string GeminiCliModel,
        string OpenAiCompatibleBaseUrl, string OpenAiCompatibleModel,
        string OpenAiCompatibleProfile, bool OpenAiCompatibleDenyDataCollection,
        // Per-backend token caps.
        int CapAnthropicApi, int CapAnthropicCli, int CapCopilotCli, int CapOllama,
        int CapGeminiApi, int CapGeminiCli, int CapOpenAiCompatible,
        int AiSummaryTimeoutSeconds,
        // Per-backend cap periods ("" / PerDay / PerMonth).
        string PeriodAnthropicApi, string PeriodAnthropicCli, string PeriodCopilotCli, string PeriodOllama,
        string PeriodGeminiApi, string PeriodGeminiCli, string PeriodOpenAiCompatible,
        // Per-backend bucket rate limits (per-minute RPM + optional per-day TPD).
        int RpmAnthropicApi, int RpmAnthropicCli, int RpmCopilotCli, int RpmOllama,
        int RpmGeminiApi, int RpmGeminiCli, int RpmOpenAiCompatible,
        int TpdAnthropicApi, int TpdAnthropicCli, int TpdCopilotCli, int TpdOllama,
        int TpdGeminiApi, int TpdGeminiCli, int TpdOpenAiCompatible,
        bool MBEnabled, bool ABEnabled, bool LFmEnabled,
        bool GeniusEn, bool DiscogsEn, bool AcoustIdEn, bool TheAudioDbEn,
        // Audio engine output settings.
        string AudioDeviceId, bool AudioExclusive,
        int AudioChannels, int AudioLatency, int AudioBuffers,
        // Playback-time volume normalization (audio-analysis feature).
        bool VolumeNormalization,
        // Last.fm scrobbling toggle.
        bool LastFmScrobbling,
        // Favorites .m3u auto-export.
        bool FavAutoExport, string FavAutoExportPath, bool FavExportRelative,
        // Bulk-AI scheduling. Touches the throttle classifier the running scan reads
        // — flipping mode mid-flight changes whether submissionGate sleeps. Treat as global so
        // a live scan respects the user's typed window without requiring a Restart Now prompt.
        string AiProcessingScheduleMode, string AiProcessingWindowStart, string AiProcessingWindowEnd,
        // Bulk-AI multiplexing — batch composition + submission parallelism. Live-applied
        // via IOptionsMonitor on the next submission, no service-provider rebuild needed.
        int AiBatchSize, int AiBatchInterBatchDelayMs, int AiMaxConcurrency,
        // Similar-to-track weight vector — per-component tunability for RelationshipDiscovery.
        // Default weights match the historic constants, so existing users see
        // identical similar-tracks scores until they explicitly nudge a value.
        double WtGenre, double WtMood, double WtTempo, double WtTone, double WtInstr,
        double WtVocal, double WtLyrical, double WtProduction, double WtEra, double WtSubgenre,
        // Launch-offline switch (Performance tab). A restart-required
        // behaviour change, so it participates in the dirty check —
        // toggling it triggers the restart prompt the same as the
        // audio engine settings above.
        bool ForcedOfflineMode
    );

    /// <summary>
    /// Format a backend's "used / cap" string for the settings card.
    /// Cap of 0 renders as "used this month (no cap)" so the user
    /// can tell the difference between "no monthly cap" and "zero
    /// calls this month" at a glance.
    /// </summary>
    internal static string FormatCapLine(int used, int cap) =>
        cap != 0 ? $"{used:N0} / {cap:N0} this month" : $"{used:N0} this month (no cap)";

    [RelayCommand]
    private async Task RestoreDatabaseAsync()
    {
        // This flow takes its owner window from MainWindow.Current, while the other pickers and
        // dialogs here use StatusWindow.Current; with no window available the command ends without
        // doing anything.
        var window = MainWindow.Current;
        if (window is null) return;
        var picked = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select a database backup file",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("SQLite database") { Patterns = new[] { "*.db" } } }
        });
        // A dismissed picker returns an empty list, so path becomes null and is still handed to
        // the restore routine; no null check happens here, so handling the cancel case belongs to
        // RunRestoreDatabaseAsync.
        var path = picked.Count > 0 ? picked[0].Path.LocalPath : null;
        await RunRestoreDatabaseAsync(path);
    }

    [RelayCommand]
    private async Task ResetLibraryAsync()
    {
        var window = StatusWindow.Current;
        if (window is null) return;
        // The wording tells the user that song rows and genre / metadata data go but the audio
        // files stay on disk, which is why the toast below points to re-importing them.
        var decision = ConfirmationDialog.Ask(
            window,
            "Reset library?",
            "Remove every song from the library?",
            detail: "This deletes all song rows and their genre / metadata data, but leaves the audio files untouched (re-import them to restore). It cannot be undone — make sure you have a current backup.",
            acceptText: "Reset");
        if (decision != ConfirmationResult.Accept) return;

        // Runs only after an explicit Accept, so closing the dialog or picking any other result
        // leaves the library as it is. The returned pair feeds the toast counts, e.g. (0, 0) when
        // the library was already empty.
        var (songs, genres) = await ReconstructionService.ResetEntireLibraryAsync();
        // The notification only reports; the reset has already finished by this point.
        _notificationService.Show(
            $"Library reset: removed {songs} song(s), {genres} genre link(s). Re-import the audio files to rebuild the library.",
            NotificationType.Success);
    }

    [RelayCommand]
    private async Task RegenerateCertificateAsync(CancellationToken ct)
    {
        // The cancellation token supplied by the generated async command is passed through, so
        // cancelling the command cancels the base routine.
        await RunRegenerateCertificateAsync(ct);
    }

    [RelayCommand]
    private async Task CopyCertificateFingerprintAsync()
    {
        // An empty or null fingerprint ends the command early, so the clipboard is never
        // overwritten with an empty string and no "Copied" toast appears.
        if (string.IsNullOrEmpty(RemoteServerCertFingerprint)) return;
        var window = StatusWindow.Current;
        // Needs both a window and a clipboard; when either is missing the command quietly does
        // nothing rather than throwing.
        if (window?.Clipboard is null) return;
        await window.Clipboard.SetTextAsync(RemoteServerCertFingerprint);
        _notificationService.Show("Certificate fingerprint copied to the clipboard.", NotificationType.Success);
    }

    [RelayCommand]
    private async Task PickUserCertAsync()
    {
        var window = StatusWindow.Current;
        if (window is null) return;
        // The "All files" filter lets users pick a wallet whose extension is neither .pfx nor
        // .p12.
        var picked = await window.StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Choose a server-cert wallet (.pfx / .p12)",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("PKCS#12 wallet") { Patterns = new[] { "*.pfx", "*.p12" } },
                new FilePickerFileType("All files") { Patterns = new[] { "*.*" } },
            },
        });
        // Cancelling gives an empty list and therefore a null path; together with the whitespace
        // check below, this keeps any previously chosen certificate path in place.
        var path = picked.Count > 0 ? picked[0].Path.LocalPath : null;
        if (string.IsNullOrWhiteSpace(path)) return;
        // Only records the chosen path; the wallet is not opened or validated here, and its
        // password is saved through a separate command.
        RemoteServerUserCertPath = path;
    }

    [RelayCommand]
    private async Task SaveUserCertPasswordAsync(CancellationToken ct)
    {
        // Passes the current UserCertPassword field value as it is at the moment the command runs.
        await RunSaveUserCertPasswordAsync(RemoteServerUserCertPassword, ct);
    }

    [RelayCommand]
    private async Task RegenerateRemoteServerTokenAsync(CancellationToken ct)
    {
        await RunRegenerateRemoteServerTokenAsync(ct);
    }

    /// <summary>Show/hide the admin token itself. Client-only — toggles the
    /// field's PasswordChar mask; nothing is saved or re-read from the server.</summary>
    [RelayCommand]
    private void ToggleRemoteServerTokenReveal() =>
        RemoteServerTokenRevealed = !RemoteServerTokenRevealed;

    // ------------------------------------------------------------------
    // Paired remote devices card.
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task AddDeviceAsync()
    {
        await RunAddDeviceAsync();
    }

    /// Per-row Revoke command. The CommandParameter is the row view-model the
    /// DataGrid passes.
    [RelayCommand]
    private async Task RevokeDeviceAsync(DeviceRowViewModel? row)
    {
        // The DataGrid row is passed as CommandParameter and can be null, and a null row means no
        // revoke. The name is forwarded together with the Id for use in the base routine.
        if (row is null) return;
        await RunRevokeDeviceAsync(row.Id, row.Name);
    }

    [RelayCommand]
    private async Task RefreshDevicesAsync()
    {
        await RunRefreshDevicesAsync();
    }

    [RelayCommand]
    private async Task BrowseFavoritesExportPathAsync()
    {
        var window = StatusWindow.Current;
        if (window is null) return;
        // Folder picker with a single selection, so at most picked[0] is read.
        var picked = await window.StorageProvider.OpenFolderPickerAsync(new()
        {
            Title = "Pick a folder for the Favorites export",
            AllowMultiple = false,
        });
        var path = picked.Count > 0 ? picked[0].Path.LocalPath : null;
        // An empty or cancelled pick keeps the existing export path instead of clearing it.
        if (!string.IsNullOrEmpty(path)) FavoritesAutoExportPath = path;
    }

    [RelayCommand]
    private async Task RefreshLastFmQueueAsync(CancellationToken ct)
    {
        // Like the other Last.fm commands, this forwards the command's token unchanged; the queue
        // and auth logic sits in the base routine.
        await RunRefreshLastFmQueueAsync(ct);
    }

    [RelayCommand]
    private async Task ConnectLastFmAsync(CancellationToken ct)
    {
        await RunConnectLastFmAsync(ct);
    }

    [RelayCommand]
    private async Task CompleteLastFmAuthAsync(CancellationToken ct)
    {
        await RunCompleteLastFmAuthAsync(ct);
    }

    [RelayCommand]
    private async Task DisconnectLastFmAsync(CancellationToken ct)
    {
        await RunDisconnectLastFmAsync(ct);
    }

    [RelayCommand]
    private async Task AssignLastFmPlaysAsync(CancellationToken ct)
    {
        await RunAssignLastFmPlaysAsync(ct);
    }

    [RelayCommand]
    private async Task DiscardLastFmPlaysAsync(CancellationToken ct)
    {
        await RunDiscardLastFmPlaysAsync(ct);
    }
}
