using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class TechnicalsRecentRunsTab : UserControl
{
    /// <summary>
    /// The latest enrichment runs.
    /// </summary>
    public TechnicalsRecentRunsTab()
    {
        InitializeComponent();
    }
}
