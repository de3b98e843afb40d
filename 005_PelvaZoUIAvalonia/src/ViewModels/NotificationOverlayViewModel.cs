using System.Collections.ObjectModel;
using PelvaZo.UI.Avalonia.Services;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// Exposes the live set of active (non-expired) toast notifications for the UI overlay.
/// </summary>
public sealed class NotificationOverlayViewModel
{
    private readonly AvaloniaNotificationService _notificationService;

    public NotificationOverlayViewModel(AvaloniaNotificationService notificationService)
    {
        _notificationService = notificationService;
    }

    /// <summary>
    /// Returns the service's own collection, so toasts the service adds or removes show up in the
    /// overlay.
    /// </summary>
    public ObservableCollection<NotificationToastViewModel> ActiveToasts => _notificationService.Notifications;
}
