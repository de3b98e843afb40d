/*
 * Code-behind for a user control whose content comes entirely from its markup.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class AlbumDetailsHeaderPanel : UserControl
{
    public AlbumDetailsHeaderPanel()
    {
        // Builds the control tree from the paired markup file.
        InitializeComponent();
    }
}
