/*
 * Binds three API key password boxes to the settings view model. Each edit pushes the box's text
 * into the matching key property. A saved key is shown as a fixed placeholder rather than the key
 * itself, and a leading placeholder is stripped before any value reaches the view model.
 */
using System.Windows;
using System.Windows.Controls;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views.Controls;

public partial class SettingsSimilarityTab : UserControl
{
    /// <summary>
    /// Written into a box only to mark that a key is already saved.
    /// </summary>
    private const string SavedPlaceholder = "##SAVED##";

    public SettingsSimilarityTab()
    {
        InitializeComponent();

        // Setting the placeholder through SetSavedPlaceholders also raises this event, which
        // pushes an empty string for that key.
        AnthropicPasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.AnthropicApiKey = AnthropicPassword;
        };
        GeminiPasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.GeminiApiKey = GeminiPassword;
        };
        OpenAiCompatiblePasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.OpenAiCompatibleApiKey = OpenAiCompatiblePassword;
        };
    }

    public string AnthropicPassword => StripPlaceholder(AnthropicPasswordBox.Password);
    public string GeminiPassword => StripPlaceholder(GeminiPasswordBox.Password);
    public string OpenAiCompatiblePassword => StripPlaceholder(OpenAiCompatiblePasswordBox.Password);

    /// <summary>
    /// Only a status equal to "[saved]" fills a box; any other status leaves the box as it is.
    /// </summary>
    public void SetSavedPlaceholders(SettingsViewModel vm)
    {
        if (vm.AnthropicKeyStatus == "[saved]")
            AnthropicPasswordBox.Password = SavedPlaceholder;
        if (vm.GeminiKeyStatus == "[saved]")
            GeminiPasswordBox.Password = SavedPlaceholder;
        if (vm.OpenAiCompatibleKeyStatus == "[saved]")
            OpenAiCompatiblePasswordBox.Password = SavedPlaceholder;
    }

    /// <summary>
    /// Copies the current stripped Gemini key into the view model; the handler does nothing else.
    /// </summary>
    private void TestGemini_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.GeminiApiKey = GeminiPassword;
    }

    private void TestOpenAiCompatible_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.OpenAiCompatibleApiKey = OpenAiCompatiblePassword;
    }

    /// <summary>
    /// A leading placeholder is stripped, so an untouched field reports no new key and text typed
    /// after it is passed through alone.
    /// </summary>
    private static string StripPlaceholder(string value) =>
        value.StartsWith(SavedPlaceholder, System.StringComparison.Ordinal)
            ? value.Substring(SavedPlaceholder.Length)
            : value;
}
