using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>
/// Sidebar panel showing dynamic facet filter sections.
/// </summary>
public partial class FacetedSidebarPanel : UserControl
{
    public FacetedSidebarPanel()
    {
        // Markup bindings expect an inherited DataContext with a FacetSidebar property.
        InitializeComponent();
    }
}
