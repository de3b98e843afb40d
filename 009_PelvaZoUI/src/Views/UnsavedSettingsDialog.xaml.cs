using System.Windows;
using System.Windows.Controls;

namespace PelvaZo.UI.Views;

/// <summary>
/// Asks whether closing settings saves or discards the edits. <see cref="Choice"/> is "save",
/// "discard" or "cancel"; closing the window any other way leaves "cancel".
/// </summary>
public partial class UnsavedSettingsDialog : Window
{
    public string Choice { get; private set; } = "cancel";

    public UnsavedSettingsDialog()
    {
        InitializeComponent();
    }

    private void Choose(object sender, RoutedEventArgs e)
    {
        Choice = (sender as Button)?.Tag as string ?? "cancel";
        Close();
    }
}
