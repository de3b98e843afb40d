/*
 * Floating equalizer window bound to its view model; it awaits LoadAsync when shown, calls
 * SaveAsync on each close, and lets a single click on the header drag it.
 */
using System.Windows;
using System.Windows.Input;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

public partial class EqualizerWindow : Window
{
    public EqualizerWindow(EqualizerViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.LoadAsync();
        Closing += async (_, _) => await vm.SaveAsync();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only single clicks drag, so double clicks on the header don't start a move.
        if (e.ClickCount == 1)
            DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => Close();
}
