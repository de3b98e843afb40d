/*
 * Code-behind that only loads this header panel's XAML layout.
 */
using System.Windows.Controls;

namespace PelvaZo.UI.Views.Controls;

public partial class ArtistDetailsHeaderPanel : UserControl
{
    public ArtistDetailsHeaderPanel()
    {
        InitializeComponent();
    }
}
