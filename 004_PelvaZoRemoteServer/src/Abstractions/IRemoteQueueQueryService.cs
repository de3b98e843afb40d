using System.Threading;
using System.Threading.Tasks;

namespace PelvaZo.Remote.Server.Abstractions;

using PelvaZo.Remote.Contracts;

/// <summary>
/// Read-only access to the active play queue, projected for remote clients.
/// Materializes volatile play orders server-side so clients can run modulo
/// shuffle locally without a round-trip per skip.
/// </summary>
public interface IRemoteQueueQueryService
{
    /// <summary>
    /// Returns the queue as it stands now, including the materialized play orders.
    /// </summary>
    Task<QueueDto> GetActiveQueueAsync(CancellationToken ct);
}
