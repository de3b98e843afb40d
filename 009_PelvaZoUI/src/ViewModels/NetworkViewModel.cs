/*
 * Exposes the shared network view model to the UI layer, passing every constructor dependency to
 * the base, so a container can resolve it by this concrete type.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.ViewModels;

public sealed class NetworkViewModel : PelvaZo.Presentation.ViewModels.NetworkViewModel
{
    public NetworkViewModel(
        INetworkDiscoveryService discoveryService,
        IEnumerable<INetworkLibraryClient> libraryClients,
        IAudioPlayer audioPlayer,
        ILogger<PelvaZo.Presentation.ViewModels.NetworkViewModel> logger,
        IUiDispatcher dispatcher
    )
        : base(discoveryService, libraryClients, audioPlayer, logger, dispatcher) { }
}
