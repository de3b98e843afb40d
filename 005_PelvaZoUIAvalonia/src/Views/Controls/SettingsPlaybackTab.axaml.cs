/*
 * Code-behind for an Avalonia user control, with all content defined in markup.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class SettingsPlaybackTab : UserControl
{
    public SettingsPlaybackTab()
    {
        // Builds the control's visual tree from its paired markup.
        InitializeComponent();
    }
}
