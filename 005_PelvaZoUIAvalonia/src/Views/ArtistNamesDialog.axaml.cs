/*
 * Hosts a dialog whose view model is loaded once the window appears, is cancelled instead of
 * closed while busy, and is disposed after closing.
 */
using PelvaZo.Presentation.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelvaZo.UI.Avalonia.Views;

public partial class ArtistNamesDialog : Window
{
    public ArtistNamesDialog()
    {
        InitializeComponent();
        Closed += (_, _) => (DataContext as ArtistNamesViewModel)?.Dispose();
        Loaded += async (_, _) =>
        {
            // Skips loading when the view model is already loaded.
            if (DataContext is ArtistNamesViewModel viewModel && !viewModel.IsLoaded)
                await viewModel.LoadAsync();
        };
        Closing += (_, args) =>
        {
            if (DataContext is ArtistNamesViewModel viewModel && viewModel.IsBusy)
            {
                viewModel.CancelCommand.Execute(null);
                // Closing is refused while busy, so the user must close again once cancellation
                // finishes.
                args.Cancel = true;
            }
        };
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
