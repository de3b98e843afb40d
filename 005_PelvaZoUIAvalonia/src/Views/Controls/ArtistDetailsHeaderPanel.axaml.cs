/*
 * Code-behind for an Avalonia user control whose layout lives in markup.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class ArtistDetailsHeaderPanel : UserControl
{
    public ArtistDetailsHeaderPanel()
    {
        // Builds the markup's child controls, so it must run first.
        InitializeComponent();
    }
}
