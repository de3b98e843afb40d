/*
 * Dialog window that binds an artist compilation view model and closes when that model raises
 * RequestClose.
 */
using Avalonia.Controls;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class ArtistCompilationDialog : Window
{
    public ArtistCompilationDialog()
    {
        InitializeComponent();
    }

    public ArtistCompilationDialog(ArtistCompilationViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Sender and arguments are ignored, so every raise closes the window.
        vm.RequestClose += (_, _) => Close();
    }
}
