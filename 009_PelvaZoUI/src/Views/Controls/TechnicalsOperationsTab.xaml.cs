using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class TechnicalsOperationsTab : UserControl
{
    /// <summary>
    /// Placeholder tab with no content; only loads its empty XAML.
    /// </summary>
    public TechnicalsOperationsTab()
    {
        InitializeComponent();
    }
}
