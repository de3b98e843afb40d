/*
 * Records one playback as a play-history row and, on a final report, adds that play to the track's
 * totals, all saved together on a fresh context. Calls for unknown track ids do nothing.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.Playback;

public sealed class PlayEventService(IDbContextFactory<PelvaZoDbContext> contextFactory) : IPlayEventService
{
    public async Task RecordAsync(int trackId, int? playlistId, DateTime playedAtUtc,
        int playDurationMs, bool wasCompleted, bool wasSkipped, bool isFinal,
        CancellationToken cancellationToken = default)
    {
        await using PelvaZoDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        Track? track = await db.Tracks.FirstOrDefaultAsync(item => item.Id == trackId, cancellationToken);
        if (track is null)
        {
            return;
        }

        // A final report updates the newest row with the same track and start time, so interim and
        // final reports for one play share a row; non-final calls always add a new row.
        PlayHistory? history = isFinal
            ? await db.PlayHistories.Where(item => item.TrackId == trackId && item.PlayedAt == playedAtUtc)
                .OrderByDescending(item => item.Id)
                .FirstOrDefaultAsync(cancellationToken)
            : null;
        if (history is null)
        {
            history = new PlayHistory { TrackId = trackId, PlaylistId = playlistId, PlayedAt = playedAtUtc };
            db.PlayHistories.Add(history);
        }

        history.PlaylistId = playlistId;
        history.PlayDurationMs = playDurationMs;
        history.WasCompleted = wasCompleted;
        history.WasSkipped = wasSkipped;
        // E.g. a final completed 180000 ms play adds 1 to PlayCount and CompletedCount and 180000
        // to TotalPlayDurationMs.
        if (isFinal)
        {
            track.PlayCount++;
            track.LastPlayedAt = playedAtUtc;
            track.TotalPlayDurationMs += playDurationMs;
            if (wasSkipped) track.SkipCount++;
            if (wasCompleted) track.CompletedCount++;
            track.UpdatedAt = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(cancellationToken);
    }
}
