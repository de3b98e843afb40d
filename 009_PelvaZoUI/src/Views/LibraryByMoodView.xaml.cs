/*
 * Code-behind that only loads its XAML and defines no handlers.
 */
using System.Windows.Controls;

namespace PelvaZo.UI.Views;

public partial class LibraryByMoodView : UserControl
{
    public LibraryByMoodView()
    {
        InitializeComponent();
    }
}
