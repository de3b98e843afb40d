using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;
namespace PelvaZo.UI.Avalonia.Views;

/// <summary>
/// Small modal dialog shown when the user tries to remove track(s) from
/// the library. Lets them either remove the tracks from the library
/// (the default option) or also delete the underlying file(s) from the
/// computer's drive.
///
/// The dialog does NOT remove anything itself — it just collects the
/// user's choice (<see cref="Confirmed"/> + <see cref="DeleteFromDisk"/>)
/// for the caller to read after it closes.
/// </summary>
public partial class RemoveTracksDialog : Window
{
    public bool DeleteFromDisk { get; private set; } = false;
    /// <summary>
    /// Stays false when the dialog is closed through Cancel or the window's own close button, so
    /// callers must check it before acting on DeleteFromDisk.
    /// </summary>
    public bool Confirmed { get; private set; } = false;

    public RemoveTracksDialog()
    {
        InitializeComponent();
    }

    public RemoveTracksDialog(int trackCount)
    {
        InitializeComponent();
        // Any count other than 1, including 0, gets the plural.
        var noun = trackCount == 1 ? "track" : "tracks";
        HeaderText.Text = $"Remove {trackCount} {noun} from library?";
    }

    private void DeleteFromDiskCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, and an indeterminate state counts as not deleting.
        DeleteFromDisk = DeleteFromDiskCheckBox.IsChecked ?? false;
        // Reflect the choice on the primary action button so the user can
        // see, right before pressing it, whether files will be deleted.
        RemoveButton.Content = DeleteFromDisk ? "Remove & Delete" : "Remove";
    }

    private void Remove_Click(object? sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // DeleteFromDisk may still be true here.
        Close();
    }
}
