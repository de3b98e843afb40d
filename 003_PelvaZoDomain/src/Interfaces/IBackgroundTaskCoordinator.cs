namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Starts the desktop's background workers once, re-applies their settings after a settings
/// save, and stops them once.
/// </summary>
public interface IBackgroundTaskCoordinator
{
    Task StartAsync(CancellationToken cancellationToken = default);
    Task ApplySettingsAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
