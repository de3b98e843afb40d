/*
 * Holds the settings screen's observable state for favorites export, logging, tag normalization
 * and the AI metadata providers, with properties generated by CommunityToolkit from the
 * [ObservableProperty] fields. Three change hooks keep dependent state in step. Tag-normalization
 * progress refreshes a negated flag and the enabled state of the apply and cancel commands. The
 * chosen semantic provider raises each provider-selected flag and moves the provider list index.
 * The chosen Ollama model is made visible and selected in its option list.
 */
using PelvaZo.Presentation.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
	[ObservableProperty]
	private string lastFmSharedSecretStatus = "";

	[ObservableProperty]
	private bool favoritesAutoExportEnabled;

	[ObservableProperty]
	private string favoritesAutoExportPath = "";

	/// <summary>
	/// Defaults to true, so favorites exports use relative paths until the user turns this off.
	/// </summary>
	[ObservableProperty]
	private bool favoritesExportUseRelativePaths = true;

	[ObservableProperty]
	private string statusMessage = "";

	[ObservableProperty]
	private bool isSaving;

	[ObservableProperty]
	private bool debugLoggingEnabled;

	[ObservableProperty]
	private string databasePath = "";

	[ObservableProperty]
	private bool isRefreshingTagMappings;

	[ObservableProperty]
	private bool isRefreshingTagSuggestions;

	[ObservableProperty]
	private bool isApplyingTagNormalization;

	partial void OnIsApplyingTagNormalizationChanged(bool value)
	{
		OnPropertyChanged(nameof(IsNotApplyingTagNormalization));
		// Returns early while the apply command is still null, so a change that arrives first only
		// raises the negated flag.
		if (ApplyTagNormalizationsToLibraryCommand is null)
			return;

		// Starting refreshes the apply command and finishing refreshes the cancel command; each
		// transition re-evaluates just one of the two.
		if (value)
		{
			ApplyTagNormalizationsToLibraryCommand.NotifyCanExecuteChanged();
		}
		else
		{
			((IRelayCommand)ApplyTagNormalizationsToLibraryCancelCommand).NotifyCanExecuteChanged();
		}
	}

	[ObservableProperty]
	private string tagNormalizationStatus = "";

	[ObservableProperty]
	private string semanticTagProvider = string.Empty;

	partial void OnSemanticTagProviderChanged(string? value)
	{
		// Every provider-selected flag depends on this value, so all seven are raised whenever it
		// changes.
		OnPropertyChanged(nameof(IsOllamaSelected));
		OnPropertyChanged(nameof(IsAnthropicSelected));
		OnPropertyChanged(nameof(IsAnthropicCliSelected));
		OnPropertyChanged(nameof(IsCopilotCliSelected));
		OnPropertyChanged(nameof(IsGeminiSelected));
		OnPropertyChanged(nameof(IsGeminiCliSelected));
		OnPropertyChanged(nameof(IsOpenAiCompatibleSelected));
		// Moves SelectedSemanticProviderIndex to the value's position in
		// AvailableSemanticProviders; a value at position 2 sets index 2. A blank value or one not
		// in the list leaves the index unchanged.
		if (!string.IsNullOrWhiteSpace(value) && AvailableSemanticProviders is not null)
		{
			var index = AvailableSemanticProviders.ToList().FindIndex(o => o == value);
			if (index >= 0)
				SelectedSemanticProviderIndex = index;
		}
	}

	[ObservableProperty]
	private string ollamaBaseUrl = string.Empty;

	[ObservableProperty]
	private string ollamaMetadataSuggestionModel = string.Empty;

	partial void OnOllamaMetadataSuggestionModelChanged(string? value)
	{
		// Called before the lookup, which then searches OllamaModelOptions as it stands after this
		// call.
		EnsureOllamaMetadataModelVisible(value);
		if (!string.IsNullOrWhiteSpace(value) && OllamaModelOptions is not null)
		{
			var index = OllamaModelOptions.ToList().FindIndex(o => o == value);
			// The selector index is one past the option's position, so the model at position 0
			// selects index 1. A value that is not found leaves the index unchanged.
			if (index >= 0)
				SelectedOllamaModelIndex = index + 1;
		}
	}

	[ObservableProperty]
	private string anthropicKeyStatus = "";

	[ObservableProperty]
	private string geminiKeyStatus = "";

	[ObservableProperty]
	private string ollamaTestResult = "";

	[ObservableProperty]
	private string anthropicTestResult = "";

	[ObservableProperty]
	private string anthropicCliTestResult = "";

	[ObservableProperty]
	private string copilotCliTestResult = "";

	[ObservableProperty]
	private string geminiTestResult = "";

	[ObservableProperty]
	private string geminiCliTestResult = "";

	[ObservableProperty]
	private string copilotCliModel = string.Empty;

	[ObservableProperty]
	private string anthropicApiModel = string.Empty;

	[ObservableProperty]
	private string anthropicCliModel = string.Empty;

	[ObservableProperty]
	private string geminiApiModel = string.Empty;

	[ObservableProperty]
	private string geminiCliModel = string.Empty;

	[ObservableProperty]
	private string openAiCompatibleBaseUrl = "";

	[ObservableProperty]
	private string openAiCompatibleModel = "";

	[ObservableProperty]
	private string openAiCompatibleProfile = "";

	[ObservableProperty]
	private bool openAiCompatibleDenyDataCollection;

	[ObservableProperty]
	private string openAiCompatibleKeyStatus = "";
}
