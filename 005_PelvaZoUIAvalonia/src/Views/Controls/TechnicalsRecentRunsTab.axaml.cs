/*
 * Code-behind for a user control whose layout is defined in markup.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class TechnicalsRecentRunsTab : UserControl
{
    public TechnicalsRecentRunsTab()
    {
        // Builds the control's content from its paired markup.
        InitializeComponent();
    }
}
