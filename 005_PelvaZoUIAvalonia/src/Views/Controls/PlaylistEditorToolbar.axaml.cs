/*
 * Toolbar user control whose content and layout are defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class PlaylistEditorToolbar : UserControl
{
    public PlaylistEditorToolbar()
    {
        // Loads the XAML layout, so child controls exist only after this call.
        InitializeComponent();
    }
}
