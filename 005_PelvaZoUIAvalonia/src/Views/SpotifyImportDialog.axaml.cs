/*
 * Window code-behind: the view model's RequestClose closes the window, opening it starts the view
 * model's load, and a button handler copies its unmatched text to the clipboard.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

public partial class SpotifyImportDialog : Window
{
    /// <summary>
    /// Without a view model, no load or close wiring exists and the copy handler returns early.
    /// </summary>
    public SpotifyImportDialog()
        => InitializeComponent();

    public SpotifyImportDialog(SpotifyImportViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        vm.RequestClose += (_, _) => Close();

        // Trigger data load when dialog opens
        Opened += async (_, _) => await vm.LoadAsync();
    }

    private async void CopyUnmatched_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SpotifyImportViewModel vm)
            return;

        var text = vm.GetUnmatchedClipboardText();
        // With no clipboard available, the text is silently dropped.
        if (Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }
}
