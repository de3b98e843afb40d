/*
 * Contract for a background worker that adds only a cancellable async start.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PelvaZo.Domain.Interfaces;

public interface IEnrichmentRescanSchedulerService : IBackgroundWorker
{
    Task StartAsync(CancellationToken cancellationToken = default);
}
