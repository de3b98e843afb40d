/*
 * Sends input from the artist search area to the playlist generator view model: Enter adds the
 * highlighted suggestion as a seed or else runs an artist search, and double-tapping a suggestion
 * adds it. Both handlers do nothing unless DataContext is that view model.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views.Controls;

public partial class PlaylistGeneratorArtistsTab : UserControl
{
    public PlaylistGeneratorArtistsTab()
    {
        InitializeComponent();
    }

    internal async void ArtistSearch_KeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (DataContext is not PlaylistGeneratorViewModel vm)
            return;

        // A highlighted suggestion takes priority, so Enter only searches when nothing in the list
        // is selected.
        if (ArtistSuggestionList.SelectedItem is string selected)
            vm.AddArtistSeedCommand.Execute(selected);
        else
            await vm.SearchArtistsCommand.ExecuteAsync(null);
    }

    internal void ArtistSuggestion_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Tapping empty space or a non-string item leaves nothing to add.
        if (ArtistSuggestionList.SelectedItem is not string selected)
            return;
        if (DataContext is PlaylistGeneratorViewModel vm)
            vm.AddArtistSeedCommand.Execute(selected);
    }
}
