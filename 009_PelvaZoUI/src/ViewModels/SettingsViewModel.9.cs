using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Presentation.ViewModels;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    [ObservableProperty]
    public partial bool CanAssignLastFmPlays { get; set; }

    [ObservableProperty]
    public partial bool HasUnassignedLastFmPlays { get; set; }

    [ObservableProperty]
    public partial bool LastFmAuthorizationPending { get; set; }

    partial void OnSelectedThemeChanged(string value)
    {
        // A blank value leaves the current theme applied.
        if (!string.IsNullOrWhiteSpace(value))
        {
            _themeService.ApplyTheme(value);
        }
    }

    partial void OnAutomatedDatabaseBackupScheduleChanged(string value)
    {
        // Both derived flags depend on the schedule string, so both are raised on every change.
        OnPropertyChanged(nameof(IsAutomatedBackupWeekly));
        OnPropertyChanged(nameof(IsAutomatedBackupMonthly));
    }

    partial void OnRemoteServerEnabledChanged(bool value)
    {
        // The server status depends on the enabled flag, bind mode and port, and each of their
        // hooks recomputes it.
        UpdateRemoteServerStatus();
    }

    partial void OnRemoteServerBindModeChanged(string value)
    {
        UpdateRemoteServerStatus();
    }

    partial void OnRemoteServerPortChanged(int value)
    {
        UpdateRemoteServerStatus();
    }

    partial void OnRemoteServerTokenChanged(string value)
    {
        OnPropertyChanged(nameof(RemoteServerTokenDisplay));
    }

    partial void OnRemoteServerTokenRevealedChanged(bool value)
    {
        OnPropertyChanged(nameof(RemoteServerTokenDisplay));
    }

    partial void OnRemoteServerTlsModeChanged(string value)
    {
        // The TLS mode drives the user-certificate flag, the server status and the shown
        // fingerprint.
        OnPropertyChanged(nameof(IsRemoteServerUserCertMode));
        UpdateRemoteServerStatus();
        // The change hook returns void, so the fingerprint refresh starts without being awaited
        // and the switch returns at once. The default token means nothing here can cancel it.
        _ = RefreshCertificateFingerprintAsync(default);
    }

    partial void OnRemoteServerCertFingerprintChanged(string value)
    {
        OnPropertyChanged(nameof(HasCertFingerprint));
    }

    partial void OnSemanticTagProviderChanged(string value)
    {
        // Each provider flag is computed from the same string, so all of them are raised whenever
        // any one might flip.
        OnPropertyChanged(nameof(IsOllamaSelected));
        OnPropertyChanged(nameof(IsAnthropicSelected));
        OnPropertyChanged(nameof(IsAnthropicCliSelected));
        OnPropertyChanged(nameof(IsCopilotCliSelected));
        OnPropertyChanged(nameof(IsGeminiSelected));
        OnPropertyChanged(nameof(IsGeminiCliSelected));
        OnPropertyChanged(nameof(IsOpenAiCompatibleSelected));
    }

    partial void OnOllamaMetadataSuggestionModelChanged(string value)
    {
        EnsureOllamaMetadataModelVisible(value);
    }

    partial void OnAiProcessingScheduleModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsAfterHoursModeSelected));
    }

    partial void OnSelectedTagNormalizationMappingChanged(TagNormalizationMappingItem? value)
    {
        // This is raised before the null check, so the remove button also updates when the
        // selection is cleared.
        OnPropertyChanged(nameof(CanRemoveSelectedTagNormalization));

        // Clearing the selection leaves the edit fields holding the last values.
        if (value is null)
        {
            return;
        }

        // Assigning the tag type fires OnSelectedNormalizationTagTypeChanged, so picking a mapping
        // of another type also reloads the suggestions for that type.
        SelectedNormalizationTagType = value.TagType;
        NormalizationRawValue = value.RawValue;
        NormalizationCanonicalValue = value.CanonicalValue;
    }

    partial void OnSelectedTagNormalizationSuggestionChanged(TagNormalizationSuggestionItem? value)
    {
        // This is raised before the null check, so the accept button also updates when the
        // selection is cleared.
        OnPropertyChanged(nameof(CanAcceptSelectedTagNormalizationSuggestion));

        if (value is null)
        {
            return;
        }

        // Assigning the tag type fires OnSelectedNormalizationTagTypeChanged, which starts a
        // suggestion reload whenever the type actually differs and isn't blank.
        SelectedNormalizationTagType = value.TagType;
        NormalizationRawValue = value.RawValue;
        NormalizationCanonicalValue = value.CanonicalValue;
    }

    partial void OnSelectedNormalizationTagTypeChanged(string value)
    {
        // A blank type skips the reload and keeps the current suggestions.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The void change hook can't await, so the reload runs without being awaited.
        _ = RefreshTagNormalizationSuggestionsAsync(default);
    }

    /// <summary>
    /// With concurrent runs disallowed, the command stays disabled while a save is running, so a
    /// double click can't start a second save.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        await SaveSettingsAsync(cancellationToken);
        // The dialog closes only after the save finishes. If the save throws, the exception skips
        // this line and the window stays open.
        await CloseAndSetResultAsync(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        _logger.LogDebug("SettingsViewModel cancel requested.");
        // The dialog closes with false, and SaveSettingsAsync isn't called.
        FinishClose(false);
    }

    [RelayCommand]
    private async Task WriteAllAcceptedToFilesAsync(CancellationToken cancellationToken)
    {
        await WriteAllAcceptedToFilesCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task TestLastFmAsync(CancellationToken cancellationToken)
    {
        await TestLastFmCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task TestGeniusAsync(CancellationToken cancellationToken)
    {
        await TestGeniusCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task TestDiscogsAsync(CancellationToken cancellationToken)
    {
        await TestDiscogsCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task TestAcoustIdAsync(CancellationToken cancellationToken)
    {
        await TestAcoustIdCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task TestTheAudioDbAsync(CancellationToken cancellationToken)
    {
        await TestTheAudioDbCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private void TriggerWarmup()
    {
        // This is started without awaiting, so the command returns before the warmup finishes.
        _ = NotifyRemoteServerSettingsChangedAsync();
    }

    [RelayCommand]
    private async Task TestOllamaAsync(CancellationToken cancellationToken)
    {
        await TestOllamaCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RefreshTagNormalizationMappingsAsync(CancellationToken cancellationToken)
    {
        await LoadTagNormalizationMappingsAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RefreshTagNormalizationSuggestionsAsync(CancellationToken cancellationToken)
    {
        await LoadTagNormalizationSuggestionsAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task SaveTagNormalizationMappingAsync(CancellationToken cancellationToken)
    {
        await SaveTagNormalizationMappingCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RemoveTagNormalizationMappingAsync(CancellationToken cancellationToken)
    {
        await RemoveSelectedTagNormalizationMappingCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task ApplyTagNormalizationsToLibraryAsync(CancellationToken cancellationToken)
    {
        await ApplyTagNormalizationsToLibraryCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task SaveSelectedTagNormalizationSuggestionAsync(CancellationToken cancellationToken)
    {
        await SaveSelectedTagNormalizationSuggestionCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task TestAnthropicAsync(CancellationToken cancellationToken)
    {
        await TestAnthropicCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task TestAnthropicCliAsync(CancellationToken cancellationToken)
    {
        await TestAnthropicCliCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task TestCopilotCliAsync(CancellationToken cancellationToken)
    {
        await TestCopilotCliCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task TestGeminiAsync(CancellationToken cancellationToken)
    {
        await TestGeminiCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task TestGeminiCliAsync(CancellationToken cancellationToken)
    {
        await TestGeminiCliCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private void UseOpenRouterFreeRouter() => ApplyOpenRouterFreeRouter();

    [RelayCommand]
    private async Task TestOpenAiCompatibleAsync(CancellationToken cancellationToken)
    {
        await TestOpenAiCompatibleCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task ConnectSpotifyAsync(CancellationToken cancellationToken)
    {
        await ConnectSpotifyCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task DisconnectSpotifyAsync(CancellationToken cancellationToken)
    {
        await DisconnectSpotifyCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RegenerateRemoteServerTokenAsync(CancellationToken cancellationToken)
    {
        await RegenerateRemoteServerTokenCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private void CopyRemoteServerToken()
    {
        CopyApiKeyToClipboard();
    }

    [RelayCommand]
    private void ToggleRemoteServerTokenReveal()
    {
        // The flip fires OnRemoteServerTokenRevealedChanged, which refreshes
        // RemoteServerTokenDisplay.
        RemoteServerTokenRevealed = !RemoteServerTokenRevealed;
    }

    [RelayCommand]
    private async Task AddDeviceAsync()
    {
        await AddDeviceCoreAsync();
    }

    [RelayCommand]
    private async Task RevokeDeviceAsync(DeviceRowViewModel? item)
    {
        await RevokeDeviceCoreAsync(item);
    }

    [RelayCommand]
    private async Task RefreshDevicesAsync()
    {
        await LoadDevicesCoreAsync();
    }

    [RelayCommand]
    private async Task RegenerateCertificateAsync(CancellationToken cancellationToken)
    {
        await RegenerateCertificateCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private void CopyCertificateFingerprint()
    {
        CopyFingerprintToClipboard();
    }

    [RelayCommand]
    private void PickUserCert()
    {
        PickUserCertCore();
    }

    [RelayCommand]
    private async Task SaveUserCertPasswordAsync(CancellationToken cancellationToken)
    {
        await SaveUserCertPasswordCoreAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task BrowseFavoritesExportPathAsync()
    {
        using var dialog = new global::System.Windows.Forms.FolderBrowserDialog
        {
            // If the saved export folder no longer exists, the dialog opens at the process's
            // current directory.
            Description = "Select the folder to export favorites to",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(SettingsSnapshot.FavoritesExportPath)
                ? SettingsSnapshot.FavoritesExportPath
                : Directory.GetCurrentDirectory()
        };

        // A cancelled dialog or an empty selection leaves FavoritesExportPath unchanged.
        if (dialog.ShowDialog() != global::System.Windows.Forms.DialogResult.OK
            || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return;
        }

        FavoritesExportPath = dialog.SelectedPath;
        // The dialog is modal and blocks synchronously. This await only completes at once to
        // satisfy the async Task signature.
        await Task.CompletedTask;
    }
}
