using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.Playback;

/// <summary>
/// Playlist playback sessions kept in the database: the played history of the active session of a
/// playlist and, in shuffle mode, its shuffle order (a JSON array of track ids).
/// </summary>
public sealed class PlaylistSessionService(IDbContextFactory<PelvaZoDbContext> contextFactory, IShuffleStrategy shuffleStrategy) : IPlaylistSessionService
{
    public async Task<PlaylistSession> GetOrCreateActiveSessionAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using PelvaZoDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await GetOrCreateAsync(db, playlistId, cancellationToken);
    }

    public async Task RecordTrackPlayedAsync(int sessionId, int trackId, CancellationToken cancellationToken = default)
    {
        await using PelvaZoDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        db.PlaylistSessionTracks.Add(new PlaylistSessionTrack { SessionId = sessionId, TrackId = trackId, PlayedAt = DateTime.UtcNow });
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            // The pair was recorded before; the unique index on (session, track) keeps one row.
        }
    }

    public async Task<int?> GetNextTrackIdAsync(int playlistId, int currentTrackId, bool shuffle, RepeatMode repeatMode, CancellationToken cancellationToken = default)
    {
        await using PelvaZoDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        List<int> trackIds = await TrackIdsAsync(db, playlistId, cancellationToken);
        var index = trackIds.IndexOf(currentTrackId);
        if (index < 0) return null;
        if (repeatMode == RepeatMode.One) return currentTrackId;
        if (!shuffle)
            return index + 1 < trackIds.Count ? trackIds[index + 1] : repeatMode == RepeatMode.All ? trackIds[0] : null;

        PlaylistSession session = await GetOrCreateAsync(db, playlistId, cancellationToken);
        HashSet<int> played = (await db.PlaylistSessionTracks.Where(item => item.SessionId == session.Id)
            .Select(item => item.TrackId).ToListAsync(cancellationToken)).ToHashSet();
        List<int>? order = session.ShuffleOrder is null ? null : JsonSerializer.Deserialize<List<int>>(session.ShuffleOrder);
        if (trackIds.All(played.Contains))
        {
            if (repeatMode != RepeatMode.All) return null;
            // Every track has played once: the history is cleared and a fresh shuffle begins.
            db.PlaylistSessionTracks.RemoveRange(db.PlaylistSessionTracks.Where(item => item.SessionId == session.Id));
            played.Clear();
            order = null;
        }

        if (order is null)
        {
            order = shuffleStrategy.ComputeShuffleOrder(trackIds).ToList();
            session.ShuffleOrder = JsonSerializer.Serialize(order);
            await db.SaveChangesAsync(cancellationToken);
        }

        // Tracks added after the order was drawn follow it in playlist order; the search starts
        // after the current track and wraps, taking the first track not yet played.
        order.AddRange(trackIds.Where(id => !order.Contains(id)));
        var start = order.IndexOf(currentTrackId) + 1;
        return order.Skip(start).Concat(order.Take(start))
            .Where(id => id != currentTrackId && trackIds.Contains(id) && !played.Contains(id))
            .Select(id => (int?)id).FirstOrDefault();
    }

    public async Task<PlaylistSession> ResetSessionAsync(int playlistId, bool shuffle, CancellationToken cancellationToken = default)
    {
        await using PelvaZoDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        foreach (PlaylistSession old in await db.PlaylistSessions.Where(item => item.PlaylistId == playlistId && item.IsActive).ToListAsync(cancellationToken))
        {
            old.IsActive = false;
            old.ResetAt = DateTime.UtcNow;
            db.PlaylistSessionTracks.RemoveRange(db.PlaylistSessionTracks.Where(item => item.SessionId == old.Id));
        }

        var session = new PlaylistSession { PlaylistId = playlistId, IsActive = true, StartedAt = DateTime.UtcNow };
        if (shuffle)
            session.ShuffleOrder = JsonSerializer.Serialize(shuffleStrategy.ComputeShuffleOrder(await TrackIdsAsync(db, playlistId, cancellationToken)));
        db.PlaylistSessions.Add(session);
        await db.SaveChangesAsync(cancellationToken);
        return session;
    }

    public async Task<bool> IsTrackPlayedInSessionAsync(int sessionId, int trackId, CancellationToken cancellationToken = default)
    {
        await using PelvaZoDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.PlaylistSessionTracks.AnyAsync(item => item.SessionId == sessionId && item.TrackId == trackId, cancellationToken);
    }

    private static Task<List<int>> TrackIdsAsync(PelvaZoDbContext db, int playlistId, CancellationToken cancellationToken)
        => db.PlaylistTracks.Where(item => item.PlaylistId == playlistId)
            .OrderBy(item => item.Position).Select(item => item.TrackId).ToListAsync(cancellationToken);

    private static async Task<PlaylistSession> GetOrCreateAsync(PelvaZoDbContext db, int playlistId, CancellationToken cancellationToken)
    {
        PlaylistSession? session = await db.PlaylistSessions.Where(item => item.PlaylistId == playlistId && item.IsActive)
            .OrderByDescending(item => item.Id).FirstOrDefaultAsync(cancellationToken);
        if (session is not null) return session;
        session = new PlaylistSession { PlaylistId = playlistId, IsActive = true, StartedAt = DateTime.UtcNow };
        db.PlaylistSessions.Add(session);
        await db.SaveChangesAsync(cancellationToken);
        return session;
    }
}
