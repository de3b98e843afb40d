/*
 * Code-behind for a settings tab that only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class SettingsAiAssistedTab : UserControl
{
    public SettingsAiAssistedTab()
    {
        InitializeComponent();
    }
}
