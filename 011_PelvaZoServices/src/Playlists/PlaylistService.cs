using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.Playlists;

/// <summary>
/// The playlists of the local library database. Every change stamps the playlist's UpdatedAt, and
/// a playlist's tracks always hold the positions 0..n-1. A track removed from a dynamic playlist
/// becomes one of its exclusions, so generation leaves it out until the exclusions are cleared.
/// </summary>
public sealed class PlaylistService(IDbContextFactory<PelvaZoDbContext> contextFactory) : IPlaylistService
{
    public async Task<List<Playlist>> GetAllPlaylistsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.Playlists.AsNoTracking().OrderBy(p => p.Name).ThenBy(p => p.Id)
            .Select(p => new { Playlist = p, Count = p.Tracks.Count }).ToListAsync(cancellationToken);
        foreach (var row in rows)
            row.Playlist.SummaryTrackCount = row.Count;
        return rows.Select(row => row.Playlist).ToList();
    }

    /// <summary>The playlist with its dynamic config and seeds and its tracks in order.</summary>
    public async Task<Playlist?> GetPlaylistByIdAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Playlists.AsNoTracking().AsSplitQuery()
            .Include(p => p.DynamicConfig).ThenInclude(c => c!.Seeds)
            .Include(p => p.Tracks.OrderBy(pt => pt.Position)).ThenInclude(pt => pt.Track)
            .FirstOrDefaultAsync(p => p.Id == playlistId, cancellationToken);
    }

    /// <summary>Newest run first.</summary>
    public async Task<List<PlaylistGenerationHistory>> GetGenerationHistoryAsync(
        int playlistId, int limit = 5, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.PlaylistGenerationHistories.AsNoTracking().Where(h => h.PlaylistId == playlistId)
            .OrderByDescending(h => h.GeneratedAt).ThenByDescending(h => h.Id).Take(limit).ToListAsync(cancellationToken);
    }

    public async Task<Playlist> CreatePlaylistAsync(string name, string? description = null, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTime.UtcNow;
        var playlist = new Playlist
        {
            Name = name,
            Description = description,
            PlaylistType = PlaylistTypes.Static,
            SortOrder = "manual",
            CreatedAt = now,
            UpdatedAt = now,
        };
        db.Playlists.Add(playlist);
        await db.SaveChangesAsync(cancellationToken);
        return playlist;
    }

    /// <summary>The database's cascades remove the playlist's tracks, config, history and exclusions.</summary>
    public async Task DeletePlaylistAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        await db.Playlists.Where(p => p.Id == playlistId).ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>Sets the name and the description, a null description included.</summary>
    public Task RenamePlaylistAsync(int playlistId, string name, string? description = null, CancellationToken cancellationToken = default) =>
        UpdateAsync(p => p.Id == playlistId, s => s
            .SetProperty(p => p.Name, name).SetProperty(p => p.Description, description), cancellationToken);

    public Task UpdateDescriptionAsync(int playlistId, string? description, CancellationToken cancellationToken = default) =>
        UpdateAsync(p => p.Id == playlistId, s => s.SetProperty(p => p.Description, description), cancellationToken);

    /// <summary>Does nothing while the playlist holds no generated summary.</summary>
    public Task PromoteGeneratedDescriptionAsync(int playlistId, CancellationToken cancellationToken = default) =>
        UpdateAsync(p => p.Id == playlistId && p.AiGeneratedDescription != null && p.AiGeneratedDescription != "",
            s => s.SetProperty(p => p.Description, p => p.AiGeneratedDescription), cancellationToken);

    /// <summary>Clears the AI notes on the playlist; the generation history keeps its copy.</summary>
    public Task ClearGeneratedCurationAsync(int playlistId, CancellationToken cancellationToken = default) =>
        UpdateAsync(p => p.Id == playlistId, s => s
            .SetProperty(p => p.AiGeneratedDescription, (string?)null)
            .SetProperty(p => p.AiGeneratedCurationHintsJson, (string?)null)
            .SetProperty(p => p.AiGeneratedProviderName, (string?)null)
            .SetProperty(p => p.AiGeneratedAt, (DateTime?)null), cancellationToken);

    public async Task<List<PlaylistTrack>> GetPlaylistTracksAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.PlaylistTracks.AsNoTracking()
            .Include(pt => pt.Track).ThenInclude(t => t.Genres)
            .Include(pt => pt.Track).ThenInclude(t => t.Moods)
            .Where(pt => pt.PlaylistId == playlistId).OrderBy(pt => pt.Position).ToListAsync(cancellationToken);
    }

    public Task AddTrackAsync(int playlistId, int trackId, CancellationToken cancellationToken = default) =>
        AddTracksAsync(playlistId, [trackId], cancellationToken);

    /// <summary>Appends the tracks in the given order as user-added; a track already in the playlist is skipped.</summary>
    public Task AddTracksAsync(int playlistId, IEnumerable<int> trackIds, CancellationToken cancellationToken = default) =>
        ChangeTracksAsync(playlistId, (db, playlist, entries) =>
        {
            var present = entries.Select(pt => pt.TrackId).ToHashSet();
            foreach (var trackId in trackIds.Where(present.Add))
            {
                var entry = new PlaylistTrack { PlaylistId = playlistId, TrackId = trackId, UserAdded = true, AddedAt = DateTime.UtcNow, Position = entries.Count };
                db.PlaylistTracks.Add(entry);
                entries.Add(entry);
            }
            return entries;
        }, cancellationToken);

    public Task RemoveTrackAsync(int playlistId, int trackId, CancellationToken cancellationToken = default) =>
        RemoveTracksAsync(playlistId, [trackId], cancellationToken);

    public Task RemoveTracksAsync(int playlistId, IReadOnlyCollection<int> trackIds, CancellationToken cancellationToken = default) =>
        ChangeTracksAsync(playlistId, (db, playlist, entries) =>
        {
            var removed = entries.Where(pt => trackIds.Contains(pt.TrackId)).ToList();
            db.PlaylistTracks.RemoveRange(removed);
            if (playlist.PlaylistType == PlaylistTypes.Dynamic)
            {
                var excluded = playlist.ExcludedTracks.Select(e => e.TrackId).ToHashSet();
                foreach (var entry in removed.Where(pt => excluded.Add(pt.TrackId)))
                    db.DynamicPlaylistExcludedTracks.Add(new DynamicPlaylistExcludedTrack { PlaylistId = playlistId, TrackId = entry.TrackId, ExcludedAt = DateTime.UtcNow });
            }
            return entries.Except(removed).ToList();
        }, cancellationToken);

    /// <summary>A position past the end moves the track to the end.</summary>
    public Task MoveTrackAsync(int playlistId, int trackId, int newPosition, CancellationToken cancellationToken = default) =>
        ChangeTracksAsync(playlistId, (_, _, entries) =>
        {
            var entry = entries.FirstOrDefault(pt => pt.TrackId == trackId);
            if (entry is null)
                return entries;
            entries.Remove(entry);
            entries.Insert(Math.Clamp(newPosition, 0, entries.Count), entry);
            return entries;
        }, cancellationToken);

    /// <summary>
    /// Each selected track moves one place up (direction below 0) or down past its unselected
    /// neighbour; a selected block at the edge stays, e.g. moving [a b] of a b c up leaves a b c.
    /// </summary>
    public Task MoveTracksAsync(int playlistId, IReadOnlyCollection<int> trackIds, int direction, CancellationToken cancellationToken = default) =>
        ChangeTracksAsync(playlistId, (_, _, entries) =>
        {
            // Walking from the edge the tracks move to, a selected track swaps with the unselected
            // one ahead of it, so a selected block moves as one.
            var step = Math.Sign(direction);
            foreach (var i in Enumerable.Range(0, entries.Count).Select(i => step < 0 ? i : entries.Count - 1 - i))
            {
                var ahead = i + step;
                if (ahead >= 0 && ahead < entries.Count && trackIds.Contains(entries[i].TrackId) && !trackIds.Contains(entries[ahead].TrackId))
                    (entries[i], entries[ahead]) = (entries[ahead], entries[i]);
            }
            return entries;
        }, cancellationToken);

    public Task SavePlaybackPositionAsync(int playlistId, int trackIndex, int positionMs, CancellationToken cancellationToken = default) =>
        UpdateAsync(p => p.Id == playlistId, s => s
            .SetProperty(p => p.CurrentTrackIndex, trackIndex).SetProperty(p => p.CurrentTrackPositionMs, positionMs)
            .SetProperty(p => p.LastPlayedAt, DateTime.UtcNow), cancellationToken);

    /// <summary>The tracks removed from the playlist that its generation leaves out.</summary>
    public async Task<int> GetExcludedTrackCountAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.DynamicPlaylistExcludedTracks.CountAsync(e => e.PlaylistId == playlistId, cancellationToken);
    }

    public async Task ClearExcludedTracksAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        await db.DynamicPlaylistExcludedTracks.Where(e => e.PlaylistId == playlistId).ExecuteDeleteAsync(cancellationToken);
    }

    private async Task UpdateAsync(
        System.Linq.Expressions.Expression<Func<Playlist, bool>> where,
        Action<Microsoft.EntityFrameworkCore.Query.UpdateSettersBuilder<Playlist>> set,
        CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTime.UtcNow;
        await db.Playlists.Where(where).ExecuteUpdateAsync(s => { set(s); s.SetProperty(p => p.UpdatedAt, now); }, cancellationToken);
    }

    /// <summary>
    /// Loads the playlist's entries in order, lets <paramref name="change"/> return the new order
    /// and numbers it 0..n-1 in one transaction. An unknown playlist is left alone.
    /// </summary>
    private async Task ChangeTracksAsync(
        int playlistId,
        Func<PelvaZoDbContext, Playlist, List<PlaylistTrack>, List<PlaylistTrack>> change,
        CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var playlist = await db.Playlists.Include(p => p.ExcludedTracks)
            .FirstOrDefaultAsync(p => p.Id == playlistId, cancellationToken);
        if (playlist is null)
            return;
        var entries = await db.PlaylistTracks.Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position).ToListAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        var ordered = change(db, playlist, entries);
        // Positions are unique per playlist, so the rows first move to negative places no row
        // holds, then take 0..n-1.
        for (var i = 0; i < ordered.Count; i++)
            ordered[i].Position = -1 - i;
        await db.SaveChangesAsync(cancellationToken);
        for (var i = 0; i < ordered.Count; i++)
            ordered[i].Position = i;
        playlist.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
