/*
 * Shows album details from an AlbumDetailsViewModel in a window. The constructor routes the view
 * model's requests to add a sample track or view a recommended artist into other dialogs, then
 * loads data once the window opens.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class AlbumDetailsDialog : Window
{
    public AlbumDetailsDialog()
    {
        InitializeComponent();
    }

    public AlbumDetailsDialog(AlbumDetailsViewModel vm) : this()
    {
        DataContext = vm;
        vm.AddSampleTrackToPlaylistRequested += sample =>
        {
            // The returned task is discarded, so the handler returns without waiting for the add
            // to finish.
            _ = DetailDialogFactory.AddRecommendationToPlaylistAsync(this, sample);
        };
        vm.ViewRecommendedArtistDetailsRequested += artistName =>
        {
            var dialog = new ArtistDetailsDialog(DetailDialogFactory.CreateArtist(artistName));
            dialog.ShowDialog(this);
        };
        // Loading starts only after the window is shown, not in the constructor.
        Opened += async (_, _) =>
        {
            try
            {
                await vm.LoadAsync();
            }
            catch
            {
                // Any exception from LoadAsync closes the dialog.
                Close();
            }
        };
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
