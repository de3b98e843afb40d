using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class TechnicalsSourcesTab : UserControl
{
    /// <summary>
    /// The enrichment sources' outcomes and call times.
    /// </summary>
    public TechnicalsSourcesTab()
    {
        InitializeComponent();
    }
}
