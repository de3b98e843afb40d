using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

/// <summary>
/// The similarity schedule and weights, and the keys and models of the AI provider chosen on the
/// AI-Assisted tab; all of it binds to the settings view model.
/// </summary>
public partial class SettingsSimilarityTab : UserControl
{
    public SettingsSimilarityTab()
    {
        InitializeComponent();
    }
}
