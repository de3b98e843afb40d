using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class TechnicalsOperationsTab : UserControl
{
    /// <summary>
    /// The background operations (AI suggestions, similarity warmup, enrichment queue) and their controls.
    /// </summary>
    public TechnicalsOperationsTab()
    {
        InitializeComponent();
    }
}
