using System.Windows;
using System.Windows.Input;

namespace PelvaZo.UI.Views;

/// <summary>
/// Simple single-line text input dialog. Returns the entered text via <see cref="InputText"/>.
/// </summary>
public partial class InputDialog : Window
{
    public string InputText => InputBox.Text;

    /// <param name="title">Window title.</param>
    /// <param name="prompt">Label shown above the text box.</param>
    /// <param name="defaultValue">Pre-filled text.</param>
    public InputDialog(string title, string prompt, string defaultValue = "")
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultValue;
        // Selecting the default text lets typing replace it, and focus is set on Loaded so the
        // caret lands in the box.
        InputBox.SelectAll();
        Loaded += (_, _) => InputBox.Focus();
    }

    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog; InputText then holds the entered
    /// text.
    /// </summary>
    private void OK_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter accepts the dialog just like the OK button.
        if (e.Key == Key.Enter)
            DialogResult = true;
    }
}
