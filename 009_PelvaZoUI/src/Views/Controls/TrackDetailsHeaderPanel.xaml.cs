/*
 * Code-behind that only loads the header panel's XAML.
 */
using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class TrackDetailsHeaderPanel : UserControl
{
    public TrackDetailsHeaderPanel() => InitializeComponent();
}
