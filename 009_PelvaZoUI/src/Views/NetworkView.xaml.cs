using System.Windows.Controls;
using System.Windows.Input;
using PelvaZo.Domain.Models;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views;

/// <summary>The network libraries view: the shares a scan finds and the chosen share's songs.</summary>
public partial class NetworkView : UserControl
{
    public NetworkView()
    {
        InitializeComponent();
    }

    private void RemoteTrack_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem { DataContext: RemoteTrack track } && DataContext is MainWindowViewModel vm)
        {
            vm.Network.PlayRemoteTrackCommand.Execute(track);
        }
    }
}
