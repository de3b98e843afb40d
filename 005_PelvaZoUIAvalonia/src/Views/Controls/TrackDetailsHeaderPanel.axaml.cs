/*
 * Avalonia user control code-behind whose only behavior is loading its markup on construction.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class TrackDetailsHeaderPanel : UserControl
{
    public TrackDetailsHeaderPanel() => InitializeComponent();
}
