using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaZo.UI.Avalonia.Views;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class SettingsMetadataApiTab : UserControl
{
    public SettingsMetadataApiTab()
    {
        InitializeComponent();
    }
}
