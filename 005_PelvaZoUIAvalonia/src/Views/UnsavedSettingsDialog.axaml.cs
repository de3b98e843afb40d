/*
 * Dialog window that closes with the clicked button's Tag as its result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelvaZo.UI.Avalonia.Views;

public partial class UnsavedSettingsDialog : Window
{
    public UnsavedSettingsDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A sender that is not a Button, or a Tag that is not a string, closes the dialog with null.
    /// </summary>
    private void Choose(object? sender, RoutedEventArgs e) => Close((sender as Button)?.Tag as string);
}
