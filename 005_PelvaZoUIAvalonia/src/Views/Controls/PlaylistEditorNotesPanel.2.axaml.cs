using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class PlaylistEditorNotesPanel : UserControl
{
    public PlaylistEditorNotesPanel()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
