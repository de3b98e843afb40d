namespace PelvaZo.UI.Avalonia.Views.Controls;

using AvaloniaUserControl = global::Avalonia.Controls.UserControl;

public partial class PlaylistEditorNotesPanel : AvaloniaUserControl
{
    public PlaylistEditorNotesPanel()
    {
        // Loads the layout from the paired markup; must run before accessing named child controls.
        this.InitializeComponent();
    }
}
