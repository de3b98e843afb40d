using System.Threading;
using System.Threading.Tasks;

namespace PelvaZo.Remote.Server.Abstractions;

using PelvaZo.Remote.Contracts;

/// <summary>
/// Everything the Session hub does to the desktop outside of membership: read
/// the live snapshot, save persisted settings, and issue commands. Commands go
/// through the exact presenters the desktop panel uses; the hub never reaches
/// into MainViewModel. Identity comes from the validated token, never from an
/// argument here.
/// </summary>
public interface IRemoteSessionService
{
    /// <summary>
    /// Read-only view of the live desktop state.
    /// </summary>
    Task<SessionSnapshotDto> GetSnapshotAsync(CancellationToken ct);

    /// <summary>
    /// Returns false when the model refuses, and the client gets that answer
    /// (no songs into one device's queue) rather than a server error.
    /// </summary>
    Task<bool> SaveStateAsync(
        SessionStateUpdateDto update,
        string? ownerDeviceTokenId,
        string? ownerDeviceName,
        CancellationToken ct);
}
