using System.Windows;
using PelvaZo.UI.Views;

namespace PelvaZo.UI.Services;

/// <summary>
/// Shows the app's own message dialog (<see cref="AppDialogWindow"/>) in place of
/// <see cref="MessageBox"/>.
/// </summary>
public static class AppDialog
{
    public static MessageBoxResult Show(
        Window? owner,
        string message,
        string title,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        bool hideCloseButton = false)
    {
        var dialog = new AppDialogWindow(title, message, buttons, icon);
        // A window can only own the dialog once it has been shown.
        if (owner is { IsLoaded: true })
            dialog.Owner = owner;
        if (hideCloseButton)
            dialog.CloseXButton.Visibility = Visibility.Collapsed;
        dialog.ShowDialog();
        return dialog.Result;
    }

    public static void Error(Window? owner, string message, string title) =>
        Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
}
