/*
 * Avalonia user control whose constructor only loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views;

public partial class LibraryByMoodView : UserControl
{
    public LibraryByMoodView()
    {
        InitializeComponent();
    }
}
