/*
 * Exposes the sync-safety view model under the UI namespace. It passes every dependency unchanged
 * to the base constructor and adds no behavior.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;

namespace PelvaZo.UI.ViewModels;

public sealed class DapSyncViewModel : DapSyncSafetyViewModel
{
    /// <summary>
    /// The mode gate is optional, and null is passed through as is.
    /// </summary>
    public DapSyncViewModel(
        IDapSyncService crud,
        IDapSyncSafetyService safety,
        IDapSyncRunCoordinator coordinator,
        IDeviceDetectionService detection,
        IPlaylistService playlists,
        IUiDispatcher dispatcher,
        IConfirmationDialogService confirmation,
        IRemoteModeGate? mode = null)
        : base(crud, safety, coordinator, detection, playlists, dispatcher, confirmation, mode)
    {
    }
}
