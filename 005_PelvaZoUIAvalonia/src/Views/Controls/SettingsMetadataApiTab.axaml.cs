/*
 * Constructs a user control whose content comes entirely from its paired markup.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class SettingsMetadataApiTab : UserControl
{
    public SettingsMetadataApiTab()
    {
        // Loads the markup-defined layout; without it the control shows nothing.
        InitializeComponent();
    }
}
