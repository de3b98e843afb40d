/*
 * Code-behind for a settings tab; the constructor only loads its XAML content.
 */
using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class SettingsNormalizationTab : UserControl
{
    public SettingsNormalizationTab()
    {
        InitializeComponent();
    }
}
