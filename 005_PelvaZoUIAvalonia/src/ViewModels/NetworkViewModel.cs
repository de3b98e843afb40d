/*
 * Avalonia-side subclass with no behaviour of its own: the constructor passes the discovery
 * service, library clients, audio player, logger and UI dispatcher straight to the shared
 * presentation NetworkViewModel.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Presentation.Services;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.Avalonia.ViewModels;

public sealed class NetworkViewModel : Presentation.ViewModels.NetworkViewModel
{
    public NetworkViewModel(
        INetworkDiscoveryService discoveryService,
        IEnumerable<INetworkLibraryClient> libraryClients,
        IAudioPlayer audioPlayer,
        ILogger<Presentation.ViewModels.NetworkViewModel> logger,
        IUiDispatcher dispatcher)
        : base(discoveryService, libraryClients, audioPlayer, logger, dispatcher)
    {
    }
}
