/*
 * Avalonia user control whose constructor only loads its XAML-defined content.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class TechnicalsOperationsTab : UserControl
{
    public TechnicalsOperationsTab()
    {
        InitializeComponent();
    }
}
