/*
 * Result records for a database backup (path, UTC time, size) and a scheduled restore.
 */
namespace PelvaZo.Domain.Models;

public sealed record DatabaseBackupResult(
    string BackupPath,
    DateTimeOffset CreatedAtUtc,
    long SizeBytes);

public sealed record ScheduledDatabaseRestoreResult(
    string BackupPath,
    string ManifestPath);
