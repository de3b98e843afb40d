using Avalonia.Controls;
using Avalonia.Interactivity;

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

    private void Ok_Click(object? sender, RoutedEventArgs e) => Close(true);

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}
