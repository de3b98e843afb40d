using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Presentation.Services;
using PelvaZo.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Remote.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Client.Models;
using PelvaZo.Remote.Server;

namespace PelvaZo.UI.Avalonia.ViewModels
{
    /// <summary>
    /// Avalonia-specific view model for settings. Inherits shared logic from SettingsViewModelBase.
    /// </summary>
    public partial class SettingsViewModel : SettingsViewModelBase
    {
        /// <summary>
        /// Unlike the other fields this has no underscore prefix. The toolkit still generates the
        /// property SimilarityWeightSubgenre from it.
        /// </summary>
        [ObservableProperty]
        private double similarityWeightSubgenre;

        [ObservableProperty]
        private string _lastFmDeliveryStatus = _("Last.fm delivery not wired yet");

        [ObservableProperty]
        private string _lastFmQueueStatus = _("Queue not started yet");

        [ObservableProperty]
        private bool _canAssignLastFmPlays;

        [ObservableProperty]
        private bool _hasUnassignedLastFmPlays;

        [ObservableProperty]
        private bool _lastFmAuthorizationPending;

        partial void OnSelectedThemeChanged(string value)
        {
            // A blank or whitespace theme name is ignored and the current theme stays applied.
            if (!string.IsNullOrWhiteSpace(value))
            {
                _themeService.ApplyTheme(value);
            }
        }

        /// <summary>
        /// Enabled state, bind mode and port each feed the status text, so any of them changing
        /// recomputes it.
        /// </summary>
        partial void OnRemoteServerEnabledChanged(bool value) => UpdateRemoteServerStatus();
        partial void OnRemoteServerBindModeChanged(string value) => UpdateRemoteServerStatus();
        partial void OnRemoteServerPortChanged(int value) => UpdateRemoteServerStatus();
        /// <summary>
        /// RemoteServerTokenDisplay depends on both the token and the revealed flag, so both
        /// handlers must raise it.
        /// </summary>
        partial void OnRemoteServerTokenChanged(string value) => OnPropertyChanged(nameof(RemoteServerTokenDisplay));
        partial void OnRemoteServerTokenRevealedChanged(bool value) => OnPropertyChanged(nameof(RemoteServerTokenDisplay));
        partial void OnRemoteServerTlsModeChanged(string value)
        {
            // IsRemoteServerUserCertMode is derived from the TLS mode and has no change event of
            // its own, so it is raised here whenever the mode changes.
            OnPropertyChanged(nameof(IsRemoteServerUserCertMode));
            UpdateRemoteServerStatus();
            // The fingerprint refresh is started without awaiting, so this handler returns at once
            // and the caller never sees its exceptions. It runs after the status update, so the
            // status reflects the new mode before the fingerprint arrives.
            _ = RefreshCertificateFingerprintAsync();
        }
        partial void OnRemoteServerCertFingerprintChanged(string value) => OnPropertyChanged(nameof(HasCertFingerprint));
        /// <summary>
        /// The weekly and monthly flags both derive from the schedule string, so both are raised
        /// together.
        /// </summary>
        partial void OnAutomatedDatabaseBackupScheduleChanged(string value)
        {
            OnPropertyChanged(nameof(IsAutomatedBackupWeekly));
            OnPropertyChanged(nameof(IsAutomatedBackupMonthly));
        }
        partial void OnIsSpotifyConnectedChanged(bool value) => OnPropertyChanged(nameof(IsSpotifyNotConnected));
        partial void OnIsApplyingTagNormalizationChanged(bool value) => OnPropertyChanged(nameof(IsNotApplyingTagNormalization));
        /// <summary>
        /// Each Is...Selected flag is derived from SemanticTagProvider, so every one is re-raised
        /// on a provider change. A new provider flag must be added to this list, or its bound
        /// controls will not update.
        /// </summary>
        partial void OnSemanticTagProviderChanged(string value)
        {
            OnPropertyChanged(nameof(IsOllamaSelected));
            OnPropertyChanged(nameof(IsAnthropicSelected));
            OnPropertyChanged(nameof(IsAnthropicCliSelected));
            OnPropertyChanged(nameof(IsCopilotCliSelected));
            OnPropertyChanged(nameof(IsGeminiSelected));
            OnPropertyChanged(nameof(IsGeminiCliSelected));
            OnPropertyChanged(nameof(IsOpenAiCompatibleSelected));
        }
        /// <summary>
        /// Keeps the chosen Ollama model present in what the view shows, even when it is not among
        /// the known models.
        /// </summary>
        partial void OnOllamaMetadataSuggestionModelChanged(string value) => EnsureOllamaMetadataModelVisible(value);
        partial void OnAiProcessingScheduleModeChanged(string value) => OnPropertyChanged(nameof(IsAfterHoursModeSelected));
        partial void OnIsWarmupRunningChanged(bool value) => OnPropertyChanged(nameof(IsNotWarmupRunning));

        /// <summary>
        /// CanRemoveSelectedTagNormalization is raised before the null check, so clearing the
        /// selection still disables removal.
        /// </summary>
        partial void OnSelectedTagNormalizationMappingChanged(TagNormalizationMappingItem? value)
        {
            OnPropertyChanged(nameof(CanRemoveSelectedTagNormalization));
            if (value is null)
            {
                // On a cleared selection the editor fields keep their last values rather than
                // being reset.
                return;
            }

            // Setting the tag type first can trigger OnSelectedNormalizationTagTypeChanged and
            // start a suggestion refresh. The toolkit raises it only when the type actually
            // differs from the current one.
            SelectedNormalizationTagType = value.TagType;
            NormalizationRawValue = value.RawValue;
            NormalizationCanonicalValue = value.CanonicalValue;
        }

        /// <summary>
        /// Mirrors the mapping selection handler. Picking a suggestion copies its tag type, raw
        /// value and canonical value into the same editor fields, so the last selection of either
        /// list wins.
        /// </summary>
        partial void OnSelectedTagNormalizationSuggestionChanged(TagNormalizationSuggestionItem? value)
        {
            OnPropertyChanged(nameof(CanAcceptSelectedTagNormalizationSuggestion));
            if (value is null)
            {
                return;
            }

            SelectedNormalizationTagType = value.TagType;
            NormalizationRawValue = value.RawValue;
            NormalizationCanonicalValue = value.CanonicalValue;
        }

        /// <summary>
        /// A blank tag type skips the refresh, so clearing the field does not query suggestions.
        /// </summary>
        partial void OnSelectedNormalizationTagTypeChanged(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // The refresh is discarded rather than awaited, so rapid tag-type changes can start
            // overlapping refreshes that finish in any order.
            _ = RefreshTagNormalizationSuggestionsAsync();
        }

        [RelayCommand]
        private Task LoadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task SaveAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private void Cancel() { }

        [RelayCommand]
        private Task WriteAllAcceptedToFilesAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestLastFmAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestGeniusAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestDiscogsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestAcoustIdAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestTheAudioDbAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private void TriggerWarmup() { }

        [RelayCommand]
        private Task TestOllamaAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestAnthropicAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestAnthropicCliAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestCopilotCliAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestGeminiAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestGeminiCliAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private void UseOpenRouterFreeRouter() { }

        [RelayCommand]
        private Task TestOpenAiCompatibleAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestSpotifyAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task SuggestTagMappingAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task RefreshTagNormalizationMappingsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task RefreshTagNormalizationSuggestionsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task SaveTagNormalizationMappingAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task RemoveTagNormalizationMappingAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task ApplyTagNormalizationsToLibraryAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task SaveSelectedTagNormalizationSuggestionAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task ConnectSpotifyAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task DisconnectSpotifyAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task BrowseBackupFolderAsync() => Task.CompletedTask;

        [RelayCommand]
        private Task BackupDatabaseAsync() => Task.CompletedTask;
    }
}
