/*
 * Contract for a background worker that schedules database backups, started asynchronously.
 */
namespace PelvaZo.Domain.Interfaces;

public interface IDatabaseBackupSchedulerService : IBackgroundWorker
{
    Task StartAsync(CancellationToken cancellationToken = default);
}
