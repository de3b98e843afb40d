using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists;

/// <summary>
/// The local playlists in the database: their tracks in order (positions 0, 1, 2 …), names and
/// descriptions, generated notes, and the tracks a dynamic playlist excludes.
/// </summary>
public sealed class PlaylistService(IDbContextFactory<PelvaZoDbContext> contextFactory) : IPlaylistService
{
    public async Task<List<Playlist>> GetAllPlaylistsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Playlists.AsNoTracking().Include(p => p.Tracks)
            .OrderBy(p => p.Name).ToListAsync(cancellationToken);
    }

    public async Task<Playlist?> GetPlaylistByIdAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Playlists.AsNoTracking().Include(p => p.Tracks)
            .FirstOrDefaultAsync(p => p.Id == playlistId, cancellationToken);
    }

    /// <summary>The playlist's most recent generation runs, newest first.</summary>
    public async Task<List<PlaylistGenerationHistory>> GetGenerationHistoryAsync(int playlistId, int limit = 5, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.PlaylistGenerationHistories.AsNoTracking()
            .Where(h => h.PlaylistId == playlistId)
            .OrderByDescending(h => h.GeneratedAt).Take(limit).ToListAsync(cancellationToken);
    }

    public async Task<Playlist> CreatePlaylistAsync(string name, string? description = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A playlist needs a name.", nameof(name));

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTime.UtcNow;
        var playlist = new Playlist
        {
            Name = name.Trim(),
            Description = description,
            PlaylistType = "static",
            CreatedAt = now,
            UpdatedAt = now
        };
        db.Playlists.Add(playlist);
        await db.SaveChangesAsync(cancellationToken);
        return playlist;
    }

    public async Task DeletePlaylistAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        await db.Playlists.Where(p => p.Id == playlistId).ExecuteDeleteAsync(cancellationToken);
    }

    public Task RenamePlaylistAsync(int playlistId, string name, string? description = null, CancellationToken cancellationToken = default) =>
        UpdateAsync(playlistId, p =>
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A playlist needs a name.", nameof(name));
            p.Name = name.Trim();
            p.Description = description;
        }, cancellationToken);

    public Task UpdateDescriptionAsync(int playlistId, string? description, CancellationToken cancellationToken = default) =>
        UpdateAsync(playlistId, p => p.Description = description, cancellationToken);

    /// <summary>Copies the latest generated summary into the playlist's explicit description.</summary>
    public Task PromoteGeneratedDescriptionAsync(int playlistId, CancellationToken cancellationToken = default) =>
        UpdateAsync(playlistId, p =>
        {
            if (!string.IsNullOrWhiteSpace(p.AiGeneratedDescription))
                p.Description = p.AiGeneratedDescription;
        }, cancellationToken);

    /// <summary>Removes the content left by generation from the playlist.</summary>
    public Task ClearGeneratedCurationAsync(int playlistId, CancellationToken cancellationToken = default) =>
        UpdateAsync(playlistId, p =>
        {
            p.AiGeneratedDescription = null;
            p.AiGeneratedCurationHintsJson = null;
            p.AiGeneratedProviderName = null;
            p.AiGeneratedAt = null;
        }, cancellationToken);

    public async Task<List<PlaylistTrack>> GetPlaylistTracksAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.PlaylistTracks.AsNoTracking()
            .Include(pt => pt.Track).ThenInclude(t => t.Genres)
            .Include(pt => pt.Track).ThenInclude(t => t.Moods)
            .Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position)
            .ToListAsync(cancellationToken);
    }

    public Task AddTrackAsync(int playlistId, int trackId, CancellationToken cancellationToken = default) =>
        AddTracksAsync(playlistId, [trackId], cancellationToken);

    /// <summary>Appends the tracks in the given order; a track already in the playlist is not added twice.</summary>
    public async Task AddTracksAsync(int playlistId, IEnumerable<int> trackIds, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var present = await db.PlaylistTracks.Where(pt => pt.PlaylistId == playlistId)
            .Select(pt => new { pt.TrackId, pt.Position }).ToListAsync(cancellationToken);
        var next = present.Count == 0 ? 0 : present.Max(p => p.Position) + 1;
        var known = present.Select(p => p.TrackId).ToHashSet();
        var now = DateTime.UtcNow;
        foreach (var trackId in trackIds)
        {
            if (!known.Add(trackId))
                continue;
            db.PlaylistTracks.Add(new PlaylistTrack
            {
                PlaylistId = playlistId,
                TrackId = trackId,
                Position = next++,
                AddedAt = now,
                UserAdded = true
            });
        }
        await db.SaveChangesAsync(cancellationToken);
        await TouchAsync(db, playlistId, cancellationToken);
    }

    public Task RemoveTrackAsync(int playlistId, int trackId, CancellationToken cancellationToken = default) =>
        RemoveTracksAsync(playlistId, [trackId], cancellationToken);

    public async Task RemoveTracksAsync(int playlistId, IReadOnlyCollection<int> trackIds, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.PlaylistTracks.Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position).ToListAsync(cancellationToken);
        db.PlaylistTracks.RemoveRange(rows.Where(r => trackIds.Contains(r.TrackId)));
        Renumber(rows.Where(r => !trackIds.Contains(r.TrackId)));
        await db.SaveChangesAsync(cancellationToken);
        await TouchAsync(db, playlistId, cancellationToken);
    }

    /// <summary>Moves one track to the given zero-based position; positions past the end put it last.</summary>
    public async Task MoveTrackAsync(int playlistId, int trackId, int newPosition, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.PlaylistTracks.Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position).ToListAsync(cancellationToken);
        var moving = rows.FirstOrDefault(r => r.TrackId == trackId);
        if (moving is null)
            return;
        rows.Remove(moving);
        rows.Insert(Math.Clamp(newPosition, 0, rows.Count), moving);
        Renumber(rows);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Moves the selected tracks one place up (negative direction) or down (positive); a selected
    /// track already at that end stays, and the others keep their order around it.
    /// </summary>
    public async Task MoveTracksAsync(int playlistId, IReadOnlyCollection<int> trackIds, int direction, CancellationToken cancellationToken = default)
    {
        if (direction == 0)
            return;
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.PlaylistTracks.Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position).ToListAsync(cancellationToken);
        var selected = trackIds.ToHashSet();
        if (direction < 0)
        {
            for (var i = 1; i < rows.Count; i++)
                if (selected.Contains(rows[i].TrackId) && !selected.Contains(rows[i - 1].TrackId))
                    (rows[i - 1], rows[i]) = (rows[i], rows[i - 1]);
        }
        else
        {
            for (var i = rows.Count - 2; i >= 0; i--)
                if (selected.Contains(rows[i].TrackId) && !selected.Contains(rows[i + 1].TrackId))
                    (rows[i + 1], rows[i]) = (rows[i], rows[i + 1]);
        }
        Renumber(rows);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Saves where playback stopped in the playlist so it can resume there.</summary>
    public Task SavePlaybackPositionAsync(int playlistId, int trackIndex, int positionMs, CancellationToken cancellationToken = default) =>
        UpdateAsync(playlistId, p =>
        {
            p.CurrentTrackIndex = trackIndex;
            p.CurrentTrackPositionMs = positionMs;
            p.LastPlayedAt = DateTime.UtcNow;
        }, cancellationToken);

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

    private static void Renumber(IEnumerable<PlaylistTrack> ordered)
    {
        var position = 0;
        foreach (var row in ordered)
            row.Position = position++;
    }

    private async Task UpdateAsync(int playlistId, Action<Playlist> change, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var playlist = await db.Playlists.FirstOrDefaultAsync(p => p.Id == playlistId, cancellationToken)
            ?? throw new KeyNotFoundException($"Playlist {playlistId} not found.");
        change(playlist);
        playlist.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task TouchAsync(PelvaZoDbContext db, int playlistId, CancellationToken cancellationToken) =>
        await db.Playlists.Where(p => p.Id == playlistId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.UpdatedAt, DateTime.UtcNow), cancellationToken);
}
