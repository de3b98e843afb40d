/*
 * Holds one toast for display: a message, its type, a symbol chosen from the type, and the UTC
 * time it was created.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Presentation.ViewModels;

public class NotificationToastViewModel : ObservableObject
{
    public string Message { get; }
    public NotificationType Type { get; }
    public string TypeKey => Type.ToString();
    /// <summary>
    /// Info and any other unlisted type fall through to the "ℹ" symbol.
    /// </summary>
    public string Icon => Type switch
    {
        NotificationType.Success => "✓",
        NotificationType.Warning => "⚠",
        NotificationType.Error => "✕",
        _ => "ℹ"
    };
    public DateTime Created { get; } = DateTime.UtcNow;
    /// <summary>
    /// Returns the same symbol as Icon.
    /// </summary>
    public string TypeIcon => Icon;

    public NotificationToastViewModel(string message, NotificationType type = NotificationType.Info)
    {
        Message = message;
        Type = type;
    }
}
