/*
 * Hosts an artist-names view model, loading it on first show unless it is already loaded, and
 * disposing it after the window has closed.
 */
using System.ComponentModel;
using System.Windows;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Views;

public partial class ArtistNamesDialog : Window
{
    private readonly ArtistNamesViewModel _vm;

    public ArtistNamesDialog(ArtistNamesViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Closed += delegate { vm.Dispose(); };
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_vm.IsLoaded)
        {
            await _vm.LoadAsync();
        }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_vm.IsBusy)
        {
            _vm.CancelCommand.Execute(null);
            // Closing is refused while the view model is busy; its cancel command runs instead,
            // and the user must close again once the work stops.
            e.Cancel = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
