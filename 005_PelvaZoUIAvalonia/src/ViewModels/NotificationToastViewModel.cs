/*
 * Avalonia subclass that passes a message and type to the shared toast base, with Info as the
 * default type.
 */
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.UI.Avalonia.ViewModels;

public sealed class NotificationToastViewModel : Presentation.ViewModels.NotificationToastViewModel
{
    public NotificationToastViewModel(string message, NotificationType type = NotificationType.Info)
        : base(message, type)
    {
    }
}
