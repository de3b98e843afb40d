using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class TechnicalsProvidersTab : UserControl
{
    /// <summary>
    /// The API clients' retries, waits and call times.
    /// </summary>
    public TechnicalsProvidersTab()
    {
        InitializeComponent();
    }
}
