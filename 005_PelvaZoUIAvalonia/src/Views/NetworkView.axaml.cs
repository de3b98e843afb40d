using Avalonia.Controls;
using Avalonia.Input;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>The network libraries view: the shares a scan finds and the chosen share's songs.</summary>
public partial class NetworkView : UserControl
{
    public NetworkView() => InitializeComponent();

    private void RemoteTrack_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (RemoteTrackGrid.SelectedItem is { } track && DataContext is MainWindowViewModel viewModel)
            viewModel.Network.PlayRemoteTrackCommand.Execute(track);
    }
}
