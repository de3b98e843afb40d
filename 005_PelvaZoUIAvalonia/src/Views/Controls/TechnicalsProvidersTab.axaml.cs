/*
 * Avalonia user control whose content comes from its paired XAML.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class TechnicalsProvidersTab : UserControl
{
  public TechnicalsProvidersTab()
  {
    // Loads that markup; without it the control stays empty.
    InitializeComponent();
  }
}
