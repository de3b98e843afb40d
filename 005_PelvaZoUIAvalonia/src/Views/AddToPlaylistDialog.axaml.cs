/*
 * Modal picker that lets the user choose an existing playlist or name a new one, closing with true
 * in either case and false on cancel. Afterwards the caller reads SelectedPlaylist or
 * NewPlaylistName to tell which path was taken. Add stays disabled until a Playlist is selected.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PelvaZo.Domain.Models;

namespace PelvaZo.UI.Avalonia.Views;

public partial class AddToPlaylistDialog : Window
{
    public Playlist? SelectedPlaylist { get; private set; }
    /// <summary>
    /// Set only on the new-playlist path, when SelectedPlaylist is still null.
    /// </summary>
    public string? NewPlaylistName { get; private set; }

    public AddToPlaylistDialog() => InitializeComponent();

    public AddToPlaylistDialog(IReadOnlyList<Playlist> playlists) : this()
    {
        PlaylistList.ItemsSource = playlists;
    }

    private void PlaylistList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        AddButton.IsEnabled = PlaylistList.SelectedItem is Playlist;
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        SelectedPlaylist = PlaylistList.SelectedItem as Playlist;
        if (SelectedPlaylist is not null)
            Close(true);
    }

    private async void NewPlaylist_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new TextInputDialog("New Playlist", "Enter playlist name:");
        var result = await dialog.ShowDialog<string?>(this);
        // A dismissed or whitespace-only entry keeps this dialog open; "  Rock " becomes "Rock".
        if (!string.IsNullOrWhiteSpace(result))
        {
            NewPlaylistName = result.Trim();
            Close(true);
        }
    }

    /// <summary>
    /// Shortcut for Add that closes only when a Playlist is selected.
    /// </summary>
    private void PlaylistList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        SelectedPlaylist = PlaylistList.SelectedItem as Playlist;
        if (SelectedPlaylist is not null)
            Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}
