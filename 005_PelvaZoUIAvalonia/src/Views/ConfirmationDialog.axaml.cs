using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>Asks a yes/no question; closes with true for OK and false otherwise.</summary>
public partial class ConfirmationDialog : Window
{
    public ConfirmationDialog() => InitializeComponent();

    public ConfirmationDialog(string message, string title, bool showCancel) : this()
    {
        Title = title;
        MessageText.Text = message;
        CancelButton.IsVisible = showCancel;
    }

    /// <summary>
    /// Asks over the owner and waits for the answer, keeping the UI thread's loop running until
    /// the dialog closes.
    /// </summary>
    public static ConfirmationResult Ask(Window owner, string title, string message, string? detail = null, string acceptText = "OK")
    {
        var dialog = new ConfirmationDialog(detail is null ? message : $"{message}\n\n{detail}", title, showCancel: true);
        dialog.OkButton.Content = acceptText;
        var answer = dialog.ShowDialog<bool>(owner);
        using var closed = new CancellationTokenSource();
        dialog.Closed += (_, _) => closed.Cancel();
        Dispatcher.UIThread.MainLoop(closed.Token);
        return answer.IsCompletedSuccessfully && answer.Result ? ConfirmationResult.Accept : ConfirmationResult.Cancel;
    }

    private void Ok_Click(object? sender, RoutedEventArgs e) => Close(true);

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}

/// <summary>How the user answered a confirmation.</summary>
public enum ConfirmationResult
{
    Accept,
    Cancel,
}
