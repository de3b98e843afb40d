/*
 * Lets the user pick one of the given playlists or name a new one; after ShowDialog returns true,
 * the caller reads SelectedPlaylist or NewPlaylistName.
 */
namespace PelvaZo.UI.Views;

using PelvaZo.Domain.Models;

public partial class AddToPlaylistDialog : System.Windows.Window
{
    public Playlist? SelectedPlaylist => PlaylistList.SelectedItem as Playlist;
    public string? NewPlaylistName { get; private set; }

    public AddToPlaylistDialog(List<Playlist> playlists)
    {
        InitializeComponent();
        PlaylistList.ItemsSource = playlists;
    }

    private void Add_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (SelectedPlaylist != null) DialogResult = true;
    }

    private void New_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new InputDialog("New Playlist", "Enter playlist name:") { Owner = this };
        // Cancelling the input dialog or entering a blank name leaves this dialog open; the name
        // is trimmed before it is stored.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
        {
            NewPlaylistName = dialog.InputText.Trim();
            DialogResult = true;
        }
    }

    /// <summary>
    /// Keeps Add enabled only while a playlist is selected, matching the check in Add_Click.
    /// </summary>
    private void PlaylistList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => AddButton.IsEnabled = SelectedPlaylist != null;

    private void PlaylistList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (SelectedPlaylist != null) DialogResult = true;
    }
}
