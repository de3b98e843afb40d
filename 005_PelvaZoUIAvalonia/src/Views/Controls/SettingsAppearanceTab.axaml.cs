/*
 * Backs the appearance settings tab, a user control whose only logic is loading its XAML markup.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

/// <summary>
/// Code-behind for PelvaZo.UI.Avalonia/Views/Controls/SettingsAppearanceTab.axaml
/// </summary>
public partial class SettingsAppearanceTab : UserControl
{
    public SettingsAppearanceTab()
    {
        // Builds the controls declared in the paired XAML; they don't exist before this call.
        InitializeComponent();
    }
}
