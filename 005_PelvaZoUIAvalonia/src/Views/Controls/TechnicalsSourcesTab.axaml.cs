using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

/// <summary>Per-source enrichment diagnostics of the technicals dialog.</summary>
public partial class TechnicalsSourcesTab : UserControl
{
    public TechnicalsSourcesTab() => InitializeComponent();
}
