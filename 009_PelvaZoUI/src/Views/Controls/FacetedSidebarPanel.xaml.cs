/*
 * Code-behind that only loads the sidebar panel's XAML layout.
 */
using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class FacetedSidebarPanel : UserControl
{
    public FacetedSidebarPanel()
    {
        InitializeComponent();
    }
}
