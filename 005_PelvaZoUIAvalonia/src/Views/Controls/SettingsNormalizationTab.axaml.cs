/*
 * Code-behind for an Avalonia user control whose layout comes from its XAML markup.
 */
using PelvaZo.UI.Avalonia.ViewModels;
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class SettingsNormalizationTab : UserControl
{
    public SettingsNormalizationTab()
    {
        // Builds the XAML-declared controls; named children are unavailable before this call.
        InitializeComponent();
    }
}
