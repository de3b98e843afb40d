/*
 * Contract for database backups: manual copies to a given path, restores that are scheduled first
 * and applied by a separate call, a pre-migration backup keyed on the app version string, and
 * recording that version.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IDatabaseBackupService
{
    Task<DatabaseBackupResult> CreateManualBackupAsync(string destinationPath, CancellationToken cancellationToken = default);
    Task<ScheduledDatabaseRestoreResult> ScheduleRestoreAsync(string backupPath, CancellationToken cancellationToken = default);
    Task ApplyPendingRestoreAsync(CancellationToken cancellationToken = default);
    Task<bool> CreatePreMigrationBackupIfNeededAsync(string currentAppVersion, CancellationToken cancellationToken = default);
    Task MarkCurrentAppVersionAsync(string currentAppVersion, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result type allows for no backup being made when none is due.
    /// </summary>
    Task<DatabaseBackupResult?> RunAutomatedBackupIfDueAsync(CancellationToken cancellationToken = default);
}
