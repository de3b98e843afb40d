/*
 * Four notification severities, from success and info to warning and error.
 */
namespace PelvaZo.Domain.Interfaces;

public enum NotificationType
{
    Success,
    Info,
    Warning,
    Error
}
