/*
 * Modal dialog that shows a prompt and a text box, then closes with the typed text on OK or null
 * on Cancel, both as the window's dialog result and in Result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelvaZo.UI.Avalonia.Views;

public partial class TextInputDialog : Window
{
    public string? Result { get; private set; }

    public TextInputDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent loads PromptText and InputBox
    /// before they are set.
    /// </summary>
    public TextInputDialog(string title, string prompt, string? defaultValue = null) : this()
    {
        Title = title;
        PromptText.Text = prompt;
        if (defaultValue != null)
        {
            InputBox.Text = defaultValue;
        }
    }

    private void OK_Click(object? sender, RoutedEventArgs e)
    {
        Result = InputBox.Text;
        Close(Result);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Cancel always yields null, so a caller cannot tell it apart from OK with a null text.
        Result = null;
        Close(null);
    }
}
