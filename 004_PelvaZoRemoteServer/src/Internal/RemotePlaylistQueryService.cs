/*
 * Answers read-only playlist queries for remote clients: a total playlist count, one page of
 * playlist summaries ordered by name, and one playlist's detail with its visible tracks. Each
 * method creates its own context from the factory and disposes it in a finally block, so no
 * context is shared between calls or left open after an exception. Queries run without change
 * tracking, and their results are mapped into contract DTOs.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Remote.Server.Internal;

internal sealed class RemotePlaylistQueryService : IRemotePlaylistQueryService
{
    private readonly IDbContextFactory<PelvaZoDbContext> _factory;

    public RemotePlaylistQueryService(IDbContextFactory<PelvaZoDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<int> GetPlaylistCountAsync(CancellationToken ct)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        try
        {
            return await db.Playlists.AsNoTracking().CountAsync(ct);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<IReadOnlyList<PlaylistDto>> GetPlaylistsPageAsync(int page, int pageSize, CancellationToken ct)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        try
        {
            // Sorting by Name and then Id keeps the order fixed when names tie, so pages neither
            // repeat nor drop rows. The page number is 1-based: page 3 with pageSize 20 skips 40
            // rows and returns rows 41 to 60.
            var rows = await db.Playlists.AsNoTracking()
                .OrderBy(p => p.Name).ThenBy(p => p.Id)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(p => new
                {
                    p.Id,
                    p.Name,
                    p.Description,
                    p.PlaylistType,
                    TrackCount = p.Tracks.Count,
                    p.PlayCount,
                    p.CreatedAt,
                    p.UpdatedAt,
                    p.LastPlayedAt,
                    p.ThumbnailTrackId
                })
                .ToListAsync(ct);

            // The anonymous projection runs in the database, including the track count. This count
            // includes every linked track, hidden ones too, unlike the detail query below.
            return rows.Select(p => new PlaylistDto(p.Id, p.Name, p.Description, p.PlaylistType,
                p.TrackCount, p.PlayCount,
                p.CreatedAt, p.UpdatedAt, p.LastPlayedAt, p.ThumbnailTrackId)).ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<PlaylistDetailDto?> GetPlaylistAsync(int playlistId, CancellationToken ct)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        try
        {
            var playlist = await db.Playlists.AsNoTracking().FirstOrDefaultAsync(p => p.Id == playlistId, ct);
            // An unknown id returns null instead of throwing.
            if (playlist is null) return null;

            // Entries with no track or a hidden track are left out. Id breaks ties between entries
            // that share a Position.
            var entries = await db.PlaylistTracks.AsNoTracking()
                .Where(pt => pt.PlaylistId == playlistId && pt.Track != null && !pt.Track.IsHidden)
                .OrderBy(pt => pt.Position).ThenBy(pt => pt.Id)
                .Select(pt => new { pt.Id, pt.Position, Track = pt.Track! })
                .ToListAsync(ct);

            // TrackCount is the number of visible entries, so it always equals the length of the
            // returned track list.
            var dto = new PlaylistDto(playlist.Id, playlist.Name, playlist.Description, playlist.PlaylistType,
                TrackCount: entries.Count, playlist.PlayCount,
                playlist.CreatedAt, playlist.UpdatedAt, playlist.LastPlayedAt, playlist.ThumbnailTrackId);

            var tracks = entries.Select(r => new PlaylistTrackDto(r.Id, r.Position, RemoteTrackDtoMapper.ToDto(r.Track))).ToList();
            return new PlaylistDetailDto(dto, tracks);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
}
