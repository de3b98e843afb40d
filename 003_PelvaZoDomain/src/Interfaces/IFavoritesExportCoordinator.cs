/*
 * Contract for a favorites export component. Callers start it, read or watch its status, request
 * refreshes, retry, synchronize, export to a file path in a named format, save settings, and
 * finally stop it.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IFavoritesExportCoordinator
{
    FavoritesExportStatus Status { get; }

    event EventHandler<FavoritesExportStatus>? StatusChanged;

    long RequestRefresh();

    Task StartAsync(CancellationToken ct = default);

    Task SynchronizeAsync(CancellationToken ct = default);

    Task RetryAsync(CancellationToken ct = default);

    Task ExportAsync(
        string filePath,
        string format,
        bool useRelativePaths = false,
        CancellationToken ct = default);

    /// <summary>
    /// The caller passes the preference-saving step in as a delegate that takes the cancellation
    /// token.
    /// </summary>
    Task SaveSettingsAsync(
        Func<CancellationToken, Task> persistPreferences,
        CancellationToken ct = default);

    Task StopAsync(CancellationToken ct = default);
}
