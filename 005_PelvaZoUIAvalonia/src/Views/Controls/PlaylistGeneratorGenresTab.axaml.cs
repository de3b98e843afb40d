using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

/// <summary>The genre seeds of the playlist generator: typed in, listed, removable.</summary>
public partial class PlaylistGeneratorGenresTab : UserControl
{
    public PlaylistGeneratorGenresTab() => InitializeComponent();
}
