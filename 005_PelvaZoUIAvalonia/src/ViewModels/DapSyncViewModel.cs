/*
 * Exposes the shared DAP sync safety view model to this UI by passing every injected service
 * unchanged to the base class. It adds no behaviour of its own, and the mode gate is optional.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;

namespace PelvaZo.UI.Avalonia.ViewModels;

public sealed class DapSyncViewModel : DapSyncSafetyViewModel
{
    public DapSyncViewModel(
        IDapSyncService crud,
        IDapSyncSafetyService safety,
        IDapSyncRunCoordinator coordinator,
        IDeviceDetectionService detection,
        IPlaylistService playlists,
        IUiDispatcher dispatcher,
        IConfirmationDialogService confirmation,
        IRemoteModeGate? mode = null)
        : base(crud, safety, coordinator, detection, playlists, dispatcher,
            confirmation, mode) { }
}
