/*
 * Binds the window to an artist-details view model and starts loading it once the window is shown;
 * if loading throws, an error box appears over the window and the window closes.
 */
using System.Windows;
using PelvaZo.UI.Services;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

public partial class ArtistDetailsDialog : Window
{
    public ArtistDetailsDialog(ArtistDetailsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        Loaded += async (_, _) =>
        {
            try
            {
                await vm.LoadAsync();
            }
            catch (Exception ex)
            {
                AppDialog.Error(this, $"Failed to load artist details: {ex.Message}", "Error");
                Close();
            }
        };
    }
}
