using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class TechnicalsSourcesTab : UserControl
{
    /// <summary>
    /// Placeholder tab with no content; only loads its empty XAML.
    /// </summary>
    public TechnicalsSourcesTab()
    {
        InitializeComponent();
    }
}
