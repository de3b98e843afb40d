using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class PlaylistGeneratorOptionsPanel : UserControl
{
    public PlaylistGeneratorOptionsPanel()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
