/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class PlaylistGeneratorOptionsPanel : UserControl
{
    public PlaylistGeneratorOptionsPanel()
    {
        // Builds the control's children from its markup; without it the control renders empty.
        InitializeComponent();
    }
}
