/*
 * Reacts to changes in generated observable settings properties through the toolkit's partial
 * OnXChanged hooks, which run after a value actually changes. Most hooks raise change
 * notifications for computed properties so bindings re-read them. Remote server hooks recompute
 * the status through UpdateRemoteServerStatus. Selecting a normalization mapping or suggestion
 * copies its fields into the editor properties, and the tag-type assignment then fires the
 * tag-type hook, which starts a suggestion refresh without awaiting it.
 */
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
    partial void OnSelectedThemeChanged(string value)
    {
        // Blank or whitespace names are ignored, so clearing the selection leaves the current
        // theme applied.
        if (!string.IsNullOrWhiteSpace(value))
        {
            _themeService.ApplyTheme(value);
        }
    }

    partial void OnAutomatedDatabaseBackupScheduleChanged(string value)
    {
        // Both flags derive from the schedule string, so each must be re-announced whenever it
        // changes.
        OnPropertyChanged(nameof(IsAutomatedBackupWeekly));
        OnPropertyChanged(nameof(IsAutomatedBackupMonthly));
    }

    partial void OnRemoteServerEnabledChanged(bool value)
    {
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
        OnPropertyChanged(nameof(IsRemoteServerUserCertMode));
        UpdateRemoteServerStatus();
        // The discard drops the task and default passes CancellationToken.None, so this
        // fingerprint refresh cannot be cancelled from here.
        _ = RefreshCertificateFingerprintAsync(default);
    }

    partial void OnRemoteServerCertFingerprintChanged(string value)
    {
        OnPropertyChanged(nameof(HasCertFingerprint));
    }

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
        // Raised before the null check so the remove command state also updates when the selection
        // is cleared.
        OnPropertyChanged(nameof(CanRemoveSelectedTagNormalization));

        if (value is null)
        {
            return;
        }

        // Assigning the tag type first fires OnSelectedNormalizationTagTypeChanged when the value
        // differs, which starts a suggestion refresh for that type.
        SelectedNormalizationTagType = value.TagType;
        NormalizationRawValue = value.RawValue;
        NormalizationCanonicalValue = value.CanonicalValue;
    }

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

    partial void OnSelectedNormalizationTagTypeChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        _ = RefreshTagNormalizationSuggestionsAsync(default);
    }

}
