using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

/// <summary>
/// The app's window: the library views, the playlists and the queue, with the search box and the
/// settings and shortcuts dialogs that the view model asks for.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(MainWindowViewModel vm, IServiceProvider services)
    {
        InitializeComponent();
        DataContext = vm;
        vm.SearchFocusRequested = () => SearchBox.Focus();
        vm.OpenSettingsRequested = () =>
            new SettingsDialog(services.GetRequiredService<SettingsViewModel>()) { Owner = this }.ShowDialog();
        vm.OpenShortcutsRequested = () => new KeyboardShortcutsDialog { Owner = this }.ShowDialog();
        vm.Library.ScrollPlayingTrackRequested += AlbumView.ScrollPlayingTrackIntoView;
        Loaded += async (_, _) =>
        {
            await vm.Library.LoadTracksAsync();
            await vm.Playlists.LoadAsync();
            await vm.Queue.LoadAsync();
        };
    }
}
