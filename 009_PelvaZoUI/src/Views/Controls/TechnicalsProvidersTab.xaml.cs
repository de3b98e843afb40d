using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class TechnicalsProvidersTab : UserControl
{
    /// <summary>
    /// Placeholder tab with no content; only loads its empty XAML.
    /// </summary>
    public TechnicalsProvidersTab()
    {
        InitializeComponent();
    }
}
