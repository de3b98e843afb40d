/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class SettingsBackupsTab : UserControl
{
    public SettingsBackupsTab()
    {
        // Builds the visual tree from markup; the control is empty without it.
        InitializeComponent();
    }
}
