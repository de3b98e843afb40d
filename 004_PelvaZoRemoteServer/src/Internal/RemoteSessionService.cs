/*
 * Builds and saves one shared playback session, kept as a single database row, so that remote
 * clients can read it and take it over. GetSnapshotAsync reads that row without tracking and joins
 * it with the active queue from the injected queue query service. It returns null parts when the
 * row or its fields are empty. SaveStateAsync inserts or overwrites the row with the caller as
 * owner. It reports whether ownership moved to another token. Each call opens and disposes its own
 * context from the factory, so the service holds no database state between calls.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Remote.Server.Internal;

internal sealed class RemoteSessionService : IRemoteSessionService
{
    private readonly IDbContextFactory<PelvaZoDbContext> _factory;
    private readonly IRemoteQueueQueryService _queue;

    /// <summary>
    /// Both methods read and write only the row with this Id; no other playback rows are ever
    /// queried.
    /// </summary>
    private const int SingletonId = 1;

    public RemoteSessionService(IDbContextFactory<PelvaZoDbContext> factory, IRemoteQueueQueryService queue)
    {
        _factory = factory;
        _queue = queue;
    }

    public async Task<SessionSnapshotDto> GetSnapshotAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var state = await db.PlaybackState
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == SingletonId, ct);

        // The queue is fetched even when no state row exists, so a snapshot always carries the
        // queue.
        var queue = await _queue.GetActiveQueueAsync(ct);

        // A row with neither a track nor a queue item yields no cursor, even if it has position,
        // volume or pause values; for example, a row with both ids null and Volume 50 gives a null
        // cursor.
        var cursor = state is null || (state.CurrentTrackId == null && state.CurrentQueueItemId == null)
            ? null
            : new PlaybackCursorDto(
                state.CurrentTrackId,
                state.CurrentQueueItemId,
                state.CurrentPositionMs,
                state.IsPaused,
                state.ShuffleEnabled,
                state.RepeatMode,
                state.Volume);

        var owner = state is null || (state.OwnerDeviceTokenId is null && state.OwnerDeviceName is null)
            ? null
            : new SessionOwnerDto(state.OwnerDeviceTokenId, state.OwnerDeviceName);

        // LastUpdatedAt is null only when the row does not exist yet.
        return new SessionSnapshotDto(cursor, owner, state?.LastUpdatedAt, queue);
    }

    public async Task<bool> SaveStateAsync(
        SessionStateUpdateDto update,
        string ownerDeviceTokenId,
        string ownerDeviceName,
        CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Tracked on purpose, so the property assignments below are persisted by SaveChangesAsync.
        var state = await db.PlaybackState
            .FirstOrDefaultAsync(x => x.Id == SingletonId, ct);

        // The first save creates the singleton row with the fixed Id.
        if (state is null)
        {
            state = new PlaybackState { Id = SingletonId };
            db.PlaybackState.Add(state);
        }

        var previousOwner = state.OwnerDeviceTokenId;
        state.CurrentTrackId = update.CurrentTrackId;
        state.CurrentQueueItemId = update.CurrentQueueItemId;
        state.CurrentPositionMs = update.PositionMs;
        state.IsPaused = update.IsPaused;
        state.ShuffleEnabled = update.ShuffleEnabled;
        // A null, empty or whitespace repeat mode is stored as "off".
        state.RepeatMode = string.IsNullOrWhiteSpace(update.RepeatMode) ? "off" : update.RepeatMode!;
        state.Volume = update.Volume;
        state.OwnerDeviceTokenId = ownerDeviceTokenId;
        state.OwnerDeviceName = ownerDeviceName;
        state.LastUpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);

        // Ordinal and case-sensitive: "abc" replaced by "ABC" counts as an owner change. On the
        // first save the previous owner is null, so any non-null token returns true.
        return !string.Equals(previousOwner, ownerDeviceTokenId, StringComparison.Ordinal);
    }
}
