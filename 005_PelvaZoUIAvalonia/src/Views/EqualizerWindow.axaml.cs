using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>
/// 10-band equalizer. Code-behind for EqualizerWindow.axaml; XAML
/// declares the UI, this file wires only the window chrome.
/// </summary>
public partial class EqualizerWindow : Window
{
    /// <summary>Creates the window and loads its XAML.</summary>
    public EqualizerWindow()
    {
        InitializeComponent();
    }

    /// <summary>Loads the state of the bound view model, if there is one.</summary>
    public Task LoadAsync()
    {
        // With no EqualizerViewModel bound, a completed task is returned, so callers can always
        // await without checking for null.
        return (DataContext as EqualizerViewModel)?.LoadAsync() ?? Task.CompletedTask;
    }

    private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts dragging the window; other buttons are ignored here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
