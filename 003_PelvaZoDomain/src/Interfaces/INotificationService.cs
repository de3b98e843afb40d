namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Severity of a notification, which decides how it is shown.
/// </summary>
public enum NotificationType
{
    Info,
    Success,
    Warning,
    Error
}

/// <summary>
/// The default duration is 3000 ms, or 3 seconds.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Shows a non-blocking notification banner with the specified message and type.
    /// </summary>
    void Show(string message, NotificationType type = NotificationType.Info, int durationMs = 3000);
}
