/*
 * Holds part of the settings view model's bindable state: busy flags, status and test-result text,
 * the selected device, AI provider endpoints and model names, and monthly call caps. Each field is
 * marked for the CommunityToolkit.Mvvm source generator, which emits a matching public PascalCase
 * property that raises change notifications, so views bind to the generated property and not to
 * the field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Assign through the generated IsLoadingDevices property; writing the field directly skips the
    /// change notification.
    /// </summary>
    [ObservableProperty]
    private bool isLoadingDevices;

    [ObservableProperty]
    private string devicesStatus;

    /// <summary>
    /// Nullable, so the generated SelectedDevice property also accepts null when no row is chosen.
    /// </summary>
    [ObservableProperty]
    private DeviceRowViewModel? selectedDevice;

    [ObservableProperty]
    private string statusMessage;

    [ObservableProperty]
    private bool isSaving;

    [ObservableProperty]
    private bool isRefreshingTagMappings;

    [ObservableProperty]
    private bool isRefreshingTagSuggestions;

    [ObservableProperty]
    private bool isApplyingTagNormalization;

    [ObservableProperty]
    private string tagNormalizationStatus;

    [ObservableProperty]
    private string semanticTagProvider;

    [ObservableProperty]
    private string ollamaBaseUrl;

    [ObservableProperty]
    private string ollamaMetadataSuggestionModel;

    [ObservableProperty]
    private string anthropicKeyStatus;

    [ObservableProperty]
    private string geminiKeyStatus;

    [ObservableProperty]
    private string ollamaTestResult;

    [ObservableProperty]
    private string anthropicTestResult;

    [ObservableProperty]
    private string anthropicCliTestResult;

    [ObservableProperty]
    private string copilotCliTestResult;

    [ObservableProperty]
    private string geminiTestResult;

    [ObservableProperty]
    private string geminiCliTestResult;

    [ObservableProperty]
    private string copilotCliModel;

    [ObservableProperty]
    private string anthropicApiModel;

    [ObservableProperty]
    private string anthropicCliModel;

    [ObservableProperty]
    private string geminiApiModel;

    [ObservableProperty]
    private string geminiCliModel;

    [ObservableProperty]
    private string openAiCompatibleBaseUrl;

    [ObservableProperty]
    private string openAiCompatibleModel;

    [ObservableProperty]
    private string openAiCompatibleProfile;

    /// <summary>
    /// The generator also emits partial OnOpenAiCompatibleDenyDataCollectionChanged hooks that
    /// other parts of this partial class may implement.
    /// </summary>
    [ObservableProperty]
    private bool openAiCompatibleDenyDataCollection;

    [ObservableProperty]
    private string openAiCompatibleKeyStatus;

    [ObservableProperty]
    private string openAiCompatibleTestResult;

    /// <summary>
    /// Plain int with no range check in this file; any value, including negative, passes through
    /// the generated setter.
    /// </summary>
    [ObservableProperty]
    private int aiMonthlyCallCapAnthropicApi;

    [ObservableProperty]
    private int aiMonthlyCallCapAnthropicCli;
}
