using System.Windows;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

/// <summary>
/// Edits a dynamic playlist's name and seed tracks, or makes a new one, and starts its generation.
/// </summary>
public partial class PlaylistGeneratorWindow : Window
{
    private readonly PlaylistGeneratorViewModel _vm;

    public PlaylistGeneratorWindow(PlaylistGeneratorViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e) => await _vm.LoadAsync();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
