/*
 * Stands in for a message box. The constructor maps the requested icon and button set to
 * visibility properties and a default Result, then binds the layout to the window itself. Each
 * button click sets Result and closes the window, while Esc and the X button close it and leave
 * the default. Callers read Result after the window closes. Enter confirms only in dialogs that
 * show an OK button.
 */
using System.Windows;
using System.Windows.Input;

namespace PelvaZo.UI.Views;

/// <summary>
/// Branded, frameless replacement for <see cref="System.Windows.MessageBox"/>.
/// </summary>
public partial class AppDialogWindow : Window
{
    /// <summary>
    /// The default is OK for OK alone, Cancel for OKCancel and YesNoCancel, and No for YesNo; only
    /// a button click or Enter changes it.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    /// <summary>
    /// These get-only values are all set before DataContext is assigned and never change, so the
    /// bindings need no change notification.
    /// </summary>
    public string DialogTitle { get; }
    public string Message { get; }
    public string IconSymbol { get; }

    public Visibility InfoIconVisibility { get; }
    public Visibility WarnIconVisibility { get; }
    public Visibility ErrorIconVisibility { get; }
    public Visibility CloseXVisibility { get; }

    public Visibility OkButtonVisibility { get; }
    public Visibility YesButtonVisibility { get; }
    public Visibility YesDangerButtonVisibility { get; }
    public Visibility NoButtonVisibility { get; }
    public Visibility CancelButtonVisibility { get; }

    public AppDialogWindow(string title, string message, MessageBoxButton buttons, MessageBoxImage icon, bool dangerousAction = false)
    {
        InitializeComponent();

        DialogTitle = title;
        // Question and Information both use the info icon and differ only in symbol; any other
        // icon value shows an empty symbol and hides all three icons.
        Message = message;

        (IconSymbol, InfoIconVisibility, WarnIconVisibility, ErrorIconVisibility) = icon switch
        {
            MessageBoxImage.Warning => ("!", Visibility.Collapsed, Visibility.Visible, Visibility.Collapsed),
            MessageBoxImage.Error => ("✕", Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible),
            MessageBoxImage.Question => ("?", Visibility.Visible, Visibility.Collapsed, Visibility.Collapsed),
            MessageBoxImage.Information => ("ℹ", Visibility.Visible, Visibility.Collapsed, Visibility.Collapsed),
            _ => (string.Empty, Visibility.Collapsed, Visibility.Collapsed, Visibility.Collapsed),
        };

        // Pick the default Result now; click handlers overwrite it. A close without a button
        // (Esc / X) keeps this value.
        switch (buttons)
        {
            // OK alone is the only button set that shows the X close button.
            case MessageBoxButton.OK:
                OkButtonVisibility = Visibility.Visible;
                YesButtonVisibility = Visibility.Collapsed;
                YesDangerButtonVisibility = Visibility.Collapsed;
                NoButtonVisibility = Visibility.Collapsed;
                CancelButtonVisibility = Visibility.Collapsed;
                CloseXVisibility = Visibility.Visible;
                Result = MessageBoxResult.OK;
                break;

            case MessageBoxButton.OKCancel:
                OkButtonVisibility = Visibility.Visible;
                YesButtonVisibility = Visibility.Collapsed;
                YesDangerButtonVisibility = Visibility.Collapsed;
                NoButtonVisibility = Visibility.Collapsed;
                CancelButtonVisibility = Visibility.Visible;
                CloseXVisibility = Visibility.Collapsed;
                Result = MessageBoxResult.Cancel;
                break;

            case MessageBoxButton.YesNo:
                OkButtonVisibility = Visibility.Collapsed;
                // dangerousAction swaps the normal Yes button for the danger variant, so exactly
                // one of the two is visible.
                YesButtonVisibility = dangerousAction ? Visibility.Collapsed : Visibility.Visible;
                YesDangerButtonVisibility = dangerousAction ? Visibility.Visible : Visibility.Collapsed;
                NoButtonVisibility = Visibility.Visible;
                CancelButtonVisibility = Visibility.Collapsed;
                CloseXVisibility = Visibility.Collapsed;
                // Esc in a Yes/No dialog therefore answers No.
                Result = MessageBoxResult.No;
                break;

            default: // YesNoCancel and anything else
                OkButtonVisibility = Visibility.Collapsed;
                YesButtonVisibility = dangerousAction ? Visibility.Collapsed : Visibility.Visible;
                YesDangerButtonVisibility = dangerousAction ? Visibility.Visible : Visibility.Collapsed;
                NoButtonVisibility = Visibility.Visible;
                CancelButtonVisibility = Visibility.Visible;
                CloseXVisibility = Visibility.Collapsed;
                // Esc / Close() with no button semantics maps to Cancel; clicking "No" sets MessageBoxResult.No.
                Result = MessageBoxResult.Cancel;
                break;
        }

        // Bindings in the layout resolve against this window's own properties.
        DataContext = this;
    }

    /// <summary>Override the default Yes / No / Cancel button labels.</summary>
    public void SetChoiceButtonText(string? yes, string? no, string? cancel)
    {
        // A null argument sets that button's content to null rather than keeping its default
        // label.
        YesButton.Content = yes;
        NoButton.Content = no;
        CancelChoiceButton.Content = cancel;
    }

    /// <summary>
    /// Lets the frameless window be dragged by a left press that reaches the window.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Esc closes with the default Result.
        if (e.Key == Key.Escape)
        {
            Close();
        }
        else if (e.Key == Key.Enter && OkButtonVisibility == Visibility.Visible)
        {
            // Enter confirms only when an OK button is shown.
            Result = MessageBoxResult.OK;
            Close();
        }
    }

    /// <summary>
    /// The X button closes without changing Result, the same as Esc.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void OkButton_Click(object sender, RoutedEventArgs e) { Result = MessageBoxResult.OK; Close(); }
    private void YesButton_Click(object sender, RoutedEventArgs e) { Result = MessageBoxResult.Yes; Close(); }
    private void NoButton_Click(object sender, RoutedEventArgs e) { Result = MessageBoxResult.No; Close(); }
    private void CancelButton_Click(object sender, RoutedEventArgs e) { Result = MessageBoxResult.Cancel; Close(); }
}
