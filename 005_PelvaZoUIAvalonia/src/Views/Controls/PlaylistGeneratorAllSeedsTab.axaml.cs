/*
 * Code-behind for an Avalonia user control whose constructor builds its XAML-defined layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class PlaylistGeneratorAllSeedsTab : UserControl
{
    public PlaylistGeneratorAllSeedsTab()
    {
        // Loads the markup, so child controls exist before other code uses them.
        InitializeComponent();
    }
}
