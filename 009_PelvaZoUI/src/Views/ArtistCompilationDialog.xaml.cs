/*
 * Binds the window to the given view model, selects all of NameBox's text once shown so typing
 * replaces it, and ends with a true result on Create.
 */
using System.Windows;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

public partial class ArtistCompilationDialog : Window
{
    public ArtistCompilationDialog(ArtistCompilationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        Loaded += (_, _) =>
        {
            NameBox.SelectAll();
        };
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
