/*
 * User control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class SettingsAdvancedTab : UserControl
{
    public SettingsAdvancedTab()
    {
        // Builds the markup-declared controls, so it must run before anything uses them.
        InitializeComponent();
    }
}
