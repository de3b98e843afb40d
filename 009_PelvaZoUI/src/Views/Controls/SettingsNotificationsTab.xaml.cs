/*
 * Code-behind for a settings tab; its constructor just loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class SettingsNotificationsTab : UserControl
{
    public SettingsNotificationsTab()
    {
        InitializeComponent();
    }
}
