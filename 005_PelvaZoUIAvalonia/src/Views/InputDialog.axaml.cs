/*
 * Shows a prompt and a text box as a dialog whose result is true from OK and false from Cancel,
 * after which InputText reads the entry.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelvaZo.UI.Avalonia.Views;

public partial class InputDialog : Window
{
    /// <summary>
    /// Never null, because a box with no text gives an empty string.
    /// </summary>
    public string InputText => InputBox.Text ?? string.Empty;

    public InputDialog() : this("Input", "Enter value:") { }

    public InputDialog(string title, string prompt)
    {
        InitializeComponent();
        Title = title;
        PromptLabel.Text = prompt;
    }

    private void Ok_Click(object? sender, RoutedEventArgs e) => Close(true);
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}
