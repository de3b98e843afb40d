/*
 * Contract for sending Last.fm now-playing updates and scrobbles for owned plays, flushing a
 * pending queue, and reporting its count and delivery status.
 */
using System.Threading;
using System.Threading.Tasks;
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface ILastFmScrobblingService
{
    Task<LastFmDeliveryStatus> GetDeliveryStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// IsActive is read synchronously, unlike the other members.
    /// </summary>
    bool IsActive { get; }

    Task UpdateNowPlayingAsync(LastFmOwnedPlay play, CancellationToken cancellationToken = default);

    Task ScrobbleAsync(LastFmOwnedPlay play, CancellationToken cancellationToken = default);

    Task FlushQueueAsync(CancellationToken cancellationToken = default);

    Task<int> GetPendingCountAsync(CancellationToken cancellationToken = default);
}
