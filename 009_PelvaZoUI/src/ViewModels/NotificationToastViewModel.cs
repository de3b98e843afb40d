/*
 * Wraps the shared toast view model, passing the message and notification type to its base
 * unchanged.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

public sealed class NotificationToastViewModel : PelvaZo.Presentation.ViewModels.NotificationToastViewModel
{
    public NotificationToastViewModel(string message, NotificationType type)
        : base(message, type)
    {
    }
}
