using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

/// <summary>The mood seeds of the playlist generator: typed in, listed, removable.</summary>
public partial class PlaylistGeneratorMoodsTab : UserControl
{
    public PlaylistGeneratorMoodsTab() => InitializeComponent();
}
