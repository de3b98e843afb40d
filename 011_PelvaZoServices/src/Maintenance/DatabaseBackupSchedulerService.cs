/*
 * Backs up the database on its schedule from one background loop that runs CheckAsync at start and
 * then each minute on the injected clock. Each check reads the first UserPreferences row, fills in
 * schedule anchors and asks CalendarSchedule for the next due time. Once that time is not later
 * than now, it writes a copy with VACUUM INTO, prunes older copies and stores the run time. Errors
 * are logged per check, so the loop keeps ticking.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Maintenance;

/// <summary>
/// Runs the automated database backup when its schedule on UserPreferences comes due: a minute
/// tick checks the schedule, copies the database into the backup folder (the database's own folder
/// when none is set) and keeps only the newest AutomatedDatabaseBackupRotationCount copies.
/// </summary>
public sealed class DatabaseBackupSchedulerService(
    IDbContextFactory<PelvaZoDbContext> factory,
    ILogger<DatabaseBackupSchedulerService> logger,
    TimeProvider? clock = null) : IDatabaseBackupSchedulerService
{
    internal const string FilePrefix = "pelvazo-backup-";
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly object _sync = new();
    private Task? _loop;

    public Task Completion => _loop ?? Task.CompletedTask;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The lock with ??= makes repeated StartAsync calls share one loop, and the same token
        // both guards Task.Run and ends the loop.
        lock (_sync) _loop ??= Task.Run(() => RunAsync(cancellationToken), cancellationToken);
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Checking before the first tick means a backup already due at startup does not wait a
        // minute.
        await CheckAsync(ct);
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1), _clock);
        while (await timer.WaitForNextTickAsync(ct)) await CheckAsync(ct);
    }

    internal async Task CheckAsync(CancellationToken ct)
    {
        try
        {
            await using var db = await factory.CreateDbContextAsync(ct);
            var prefs = await db.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
            if (prefs is null || !prefs.EnableAutomatedDatabaseBackups) return;
            var now = _clock.GetUtcNow();
            if (SchedulePreferencesSnapshot.EnsureAnchors(prefs, now.UtcDateTime))
                await db.SaveChangesAsync(ct);

            var next = CalendarSchedule.NextUtc(
                prefs.AutomatedDatabaseBackupSchedule, prefs.AutomatedDatabaseBackupTime,
                CalendarSchedule.Basis(prefs.AutomatedDatabaseBackupScheduleAnchorUtc, prefs.AutomatedDatabaseBackupLastRunUtc, prefs.UpdatedAt),
                _clock.LocalTimeZone, prefs.AutomatedDatabaseBackupDayOfWeek, prefs.AutomatedDatabaseBackupDayOfMonth);
            // A null due time means nothing is scheduled. LastRunUtc is written only at the end,
            // so a failed copy leaves the schedule inputs as they were.
            if (next is null || next.Value > now) return;

            var source = db.Database.GetDbConnection().DataSource;
            var folder = string.IsNullOrWhiteSpace(prefs.AutomatedDatabaseBackupFolder)
                ? Path.GetDirectoryName(Path.GetFullPath(source))!
                : prefs.AutomatedDatabaseBackupFolder;
            Directory.CreateDirectory(folder);
            // The fixed-width yyyyMMdd-HHmmss UTC stamp makes ordinal name order match time order,
            // which the rotation below relies on.
            var target = Path.Combine(folder, $"{FilePrefix}{now.UtcDateTime:yyyyMMdd-HHmmss}.db");
            // VACUUM INTO writes a consistent copy while the database stays in use.
            await db.Database.ExecuteSqlAsync($"VACUUM INTO {target}", ct);
            // Names are sorted newest first and the ones to keep are skipped: with a count of 3
            // and five files, the two oldest are deleted. Math.Max keeps at least one file even
            // for a count of zero or less, and any file matching the prefix pattern counts.
            foreach (var old in Directory.GetFiles(folder, FilePrefix + "*.db")
                         .OrderByDescending(f => f, StringComparer.Ordinal)
                         .Skip(Math.Max(1, prefs.AutomatedDatabaseBackupRotationCount)))
                File.Delete(old);

            prefs.AutomatedDatabaseBackupLastRunUtc = now.UtcDateTime;
            await db.SaveChangesAsync(ct);
            logger.LogInformation("Automated database backup written to {BackupPath}", target);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Automated database backup failed");
        }
    }
}
