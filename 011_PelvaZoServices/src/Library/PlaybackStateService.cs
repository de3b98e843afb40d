/*
 * Persists and reloads one playback-state row. Saving takes the row with the lowest Id, creating
 * it when the table is empty, copies the caller's values onto it and commits. Loading returns that
 * same row. Each call opens and disposes its own context, so nothing is held between calls.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Library;

/// <summary>Keeps the one saved playback state row that the player resumes from at start.</summary>
public sealed class PlaybackStateService(IDbContextFactory<PelvaZoDbContext> contextFactory) : IPlaybackStateService
{
    public async Task SaveStateAsync(PlaybackState state, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Both methods order by Id, so they agree on the row even if several exist. The caller's
        // Id is never copied, so a freshly built state and one loaded earlier update the same row.
        var row = await db.PlaybackState.OrderBy(s => s.Id).FirstOrDefaultAsync(cancellationToken);
        if (row is null)
        {
            row = new PlaybackState();
            db.PlaybackState.Add(row);
        }

        row.CurrentTrackId = state.CurrentTrackId;
        row.CurrentPlaylistId = state.CurrentPlaylistId;
        row.CurrentQueueSessionId = state.CurrentQueueSessionId;
        row.CurrentQueueItemId = state.CurrentQueueItemId;
        row.CurrentPlaylistSessionId = state.CurrentPlaylistSessionId;
        row.CurrentPositionMs = state.CurrentPositionMs;
        row.IsPaused = state.IsPaused;
        row.ShuffleEnabled = state.ShuffleEnabled;
        row.RepeatMode = state.RepeatMode;
        row.CrossfadeEnabled = state.CrossfadeEnabled;
        row.CrossfadeDurationMs = state.CrossfadeDurationMs;
        row.Volume = state.Volume;
        row.OwnerDeviceTokenId = state.OwnerDeviceTokenId;
        row.OwnerDeviceName = state.OwnerDeviceName;
        row.LastUpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<PlaybackState?> LoadStateAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // The row is read without tracking, so edits to the returned object reach the database
        // only by passing it back to SaveStateAsync. Null means nothing has been saved yet.
        return await db.PlaybackState.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(cancellationToken);
    }
}
