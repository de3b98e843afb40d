using System.Windows;

namespace PelvaZo.UI.Services;

/// <summary>
/// Asks a yes/no question in the app's message dialog, owned by the main window.
/// </summary>
public sealed class MessageBoxConfirmationDialogService
{
    public bool Confirm(string message, string title) =>
        AppDialog.Show(Application.Current?.MainWindow, message, title,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
