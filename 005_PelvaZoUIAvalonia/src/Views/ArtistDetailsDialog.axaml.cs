/*
 * Shows one artist's details. The view model's requests to add a sample track to a playlist or to
 * open a recommended artist are handled here, and the details load once the window opens.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class ArtistDetailsDialog : Window
{
    public ArtistDetailsDialog() => InitializeComponent();

    public ArtistDetailsDialog(ArtistDetailsViewModel vm) : this()
    {
        DataContext = vm;
        vm.AddSampleTrackToPlaylistRequested += sample =>
            _ = DetailDialogFactory.AddRecommendationToPlaylistAsync(this, sample);
        vm.ViewRecommendedArtistDetailsRequested += artistName =>
            new ArtistDetailsDialog(DetailDialogFactory.CreateArtist(artistName)).ShowDialog(this);
        // A load failure closes the dialog rather than leaving the loading text showing.
        Opened += async (_, _) =>
        {
            try { await vm.LoadAsync(); }
            catch { Close(); }
        };
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
