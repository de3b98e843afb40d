/*
 * Keeps per-playlist playback sessions in the database and picks the next track. A session stores
 * a shuffle order of the playlist's track ids, drawn once and saved as a JSON array, and
 * PlaylistSessionTracks rows record which tracks were played in it. GetNextTrackIdAsync walks
 * position order when shuffle is off and the stored order otherwise, skipping played tracks. When
 * none is left under RepeatMode.All it resets the session, clearing its plays and drawing a new
 * order. Each public method opens its own context and passes it to the private helpers.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playback;

/// <summary>
/// One active playback session per playlist, with the tracks played in it. Shuffle picks unplayed
/// tracks in the session's stored shuffle order and starts a new round once every track was played.
/// </summary>
public sealed class PlaylistSessionService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IShuffleStrategy shuffle) : IPlaylistSessionService
{
    public async Task<PlaylistSession> GetOrCreateActiveSessionAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await GetOrCreateAsync(db, playlistId, cancellationToken);
    }

    public async Task RecordTrackPlayedAsync(int sessionId, int trackId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // A track played twice in one session is recorded once, so the played rows stay unique per
        // track.
        if (await db.PlaylistSessionTracks.AnyAsync(t => t.SessionId == sessionId && t.TrackId == trackId, cancellationToken))
            return;
        db.PlaylistSessionTracks.Add(new PlaylistSessionTrack { SessionId = sessionId, TrackId = trackId, PlayedAt = DateTime.UtcNow });
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<int?> GetNextTrackIdAsync(int playlistId, int currentTrackId, bool shuffle, RepeatMode repeatMode,
        CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var members = await db.PlaylistTracks.Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position).Select(pt => pt.TrackId).ToListAsync(cancellationToken);
        // An empty playlist has no next track in any mode.
        if (members.Count == 0)
            return null;
        // Repeat-one holds only while the current track is still in the playlist; otherwise the
        // rules below apply.
        if (repeatMode == RepeatMode.One && members.Contains(currentTrackId))
            return currentTrackId;

        if (!shuffle)
        {
            // IndexOf gives -1 for a track no longer in the playlist, so playback restarts at the
            // first member. With members [5, 8, 2], current 8 gives 2, and current 2 gives 5 under
            // RepeatMode.All and null otherwise.
            var index = members.IndexOf(currentTrackId);
            if (index + 1 < members.Count)
                return members[index + 1];
            return repeatMode == RepeatMode.All ? members[0] : null;
        }

        var session = await GetOrCreateAsync(db, playlistId, cancellationToken);
        var played = await db.PlaylistSessionTracks.Where(t => t.SessionId == session.Id)
            .Select(t => t.TrackId).ToListAsync(cancellationToken);
        // Ids removed from the playlist since the order was drawn are dropped.
        var order = ParseOrder(session.ShuffleOrder).Where(members.Contains).ToList();
        // Members added after the shuffle order was drawn follow at the end, in playlist order.
        order.AddRange(members.Where(m => !order.Contains(m)));
        // A result of 0 means nothing is left. The current track is skipped even if it is not yet
        // recorded, and this method records nothing itself. With order [8, 2, 5], played {8} and
        // current 2, the result is 5.
        var next = order.FirstOrDefault(id => id != currentTrackId && !played.Contains(id));
        if (next != 0)
            return next;
        if (repeatMode != RepeatMode.All)
            return null;
        var fresh = await ResetAsync(db, playlistId, true, cancellationToken);
        // The new round starts at the first id of the fresh order other than the current track, so
        // one track is not played twice in a row across rounds; a one-track playlist repeats that
        // track.
        return ParseOrder(fresh.ShuffleOrder).FirstOrDefault(id => id != currentTrackId) is var first && first != 0 ? first : currentTrackId;
    }

    public async Task<PlaylistSession> ResetSessionAsync(int playlistId, bool shuffle, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await ResetAsync(db, playlistId, shuffle, cancellationToken);
    }

    public async Task<bool> IsTrackPlayedInSessionAsync(int sessionId, int trackId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.PlaylistSessionTracks.AnyAsync(t => t.SessionId == sessionId && t.TrackId == trackId, cancellationToken);
    }

    /// <summary>
    /// If several sessions are active, the newest by Id wins; with none, a new one is created and
    /// saved.
    /// </summary>
    private async Task<PlaylistSession> GetOrCreateAsync(PelvaZoDbContext db, int playlistId, CancellationToken cancellationToken) =>
        await db.PlaylistSessions.Where(s => s.PlaylistId == playlistId && s.IsActive)
            .OrderByDescending(s => s.Id).FirstOrDefaultAsync(cancellationToken)
        ?? await CreateAsync(db, playlistId, cancellationToken);

    private async Task<PlaylistSession> ResetAsync(PelvaZoDbContext db, int playlistId, bool reshuffle, CancellationToken cancellationToken)
    {
        var active = await db.PlaylistSessions.Where(s => s.PlaylistId == playlistId && s.IsActive).ToListAsync(cancellationToken);
        var ids = active.Select(s => s.Id).ToList();
        // ExecuteDeleteAsync removes the played rows in the database at once, separately from the
        // SaveChangesAsync below that closes the sessions.
        await db.PlaylistSessionTracks.Where(t => ids.Contains(t.SessionId)).ExecuteDeleteAsync(cancellationToken);
        foreach (var session in active)
        {
            session.IsActive = false;
            session.ResetAt = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(cancellationToken);
        return await CreateAsync(db, playlistId, cancellationToken);
    }

    /// <summary>A new active session with a fresh shuffle order of the playlist's tracks.</summary>
    private async Task<PlaylistSession> CreateAsync(PelvaZoDbContext db, int playlistId, CancellationToken cancellationToken)
    {
        // The order is drawn from the ids in position order, and the session is saved at once so
        // its Id is set for the played-track rows.
        var members = await db.PlaylistTracks.Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position).Select(pt => pt.TrackId).ToListAsync(cancellationToken);
        var session = new PlaylistSession
        {
            PlaylistId = playlistId,
            IsActive = true,
            StartedAt = DateTime.UtcNow,
            ShuffleOrder = System.Text.Json.JsonSerializer.Serialize(shuffle.ComputeShuffleOrder(members))
        };
        db.PlaylistSessions.Add(session);
        await db.SaveChangesAsync(cancellationToken);
        return session;
    }

    /// <summary>
    /// A null or empty stored order, or a JSON null, reads as an empty list.
    /// </summary>
    private static List<int> ParseOrder(string? order) =>
        string.IsNullOrEmpty(order) ? [] : System.Text.Json.JsonSerializer.Deserialize<List<int>>(order) ?? [];
}
