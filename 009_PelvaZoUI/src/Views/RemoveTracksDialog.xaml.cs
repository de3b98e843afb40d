/*
 * Confirms removing tracks from the library, optionally also deleting their files; the caller
 * reads DialogResult and DeleteFromDisk.
 */
using PelvaZo.UI.Services;
using System.Windows;

namespace PelvaZo.UI.Views;

public partial class RemoveTracksDialog : Window
{
    public bool DeleteFromDisk { get; private set; }

    public RemoveTracksDialog(int trackCount)
    {
        InitializeComponent();
        // Only a count of exactly 1 takes the singular: 3 gives "Remove 3 tracks from library?".
        var noun = trackCount == 1 ? "track" : "tracks";
        HeaderText.Text = $"Remove {trackCount} {noun} from library?";
    }

    private void DeleteFromDiskCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        DeleteFromDisk = DeleteFromDiskCheckBox.IsChecked == true;
        // Button text follows the checkbox.
        RemoveButton.Content = DeleteFromDisk ? "Remove & Delete" : "Remove";
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (DeleteFromDisk)
        {
            // The count is recovered from the header text, so only a header beginning "Remove 1 "
            // gives "file".
            var noun = HeaderText.Text.StartsWith("Remove 1 ")
                ? "file"
                : "files";
            var confirm = AppDialog.Show(
                owner: this,
                message: $"This will permanently delete the {noun} from your hard drive. This cannot be undone.\n\nAre you sure?",
                title: "Confirm Permanent Deletion",
                buttons: MessageBoxButton.YesNo,
                icon: MessageBoxImage.Warning,
                hideCloseButton: true);
            // On No the handler returns without setting DialogResult, so the dialog stays open.
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
