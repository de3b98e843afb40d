/*
 * Keeps one playlist of type "favorites" in the database and rebuilds its entries to match the
 * tracks flagged as favorite, ordered by title and then id. A semaphore lets only one
 * GetOrCreateAsync or ReconcileAsync run at a time on this instance. Each call uses its own
 * context and, on relational providers, a transaction. ReconcileAsync deletes entries for tracks
 * that are no longer favorites, appends new ones, and renumbers positions in two passes.
 * ReadSnapshotAsync reads the stored order for export without taking the lock.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.Playlists;

public sealed class FavoritesPlaylistReconciler
{
    private readonly IDbContextFactory<PelvaZoDbContext> _contexts;
    private readonly IPlaybackNavigationRevision? _navigation;
    /// <summary>
    /// Held by GetOrCreateAsync and ReconcileAsync; ReadSnapshotAsync never takes it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FavoritesPlaylistReconciler(
        IDbContextFactory<PelvaZoDbContext> contexts,
        IPlaybackNavigationRevision? navigation = null)
    {
        _contexts = contexts;
        _navigation = navigation;
    }

    private static async Task<Playlist> LoadRoleAsync(
        PelvaZoDbContext db,
        CancellationToken ct)
    {
        // Fetches at most two rows, which is enough to detect a duplicate role without loading
        // every match.
        var roles = await db.Playlists
            .Include(x => x.Tracks)
            .Where(x => x.PlaylistType == "favorites")
            .Take(2)
            .ToListAsync(ct);
        if (roles.Count > 1)
            throw new InvalidOperationException(
                "Multiple Favorites playlists exist. Resolve the duplicate roles before " +
                "synchronizing or exporting; existing playlists were retained.");
        // Yields null when no favorites playlist exists; both callers test for that case.
        return roles.SingleOrDefault()!;
    }

    private static async Task<Playlist> CreateRoleAsync(
        PelvaZoDbContext db,
        CancellationToken ct)
    {
        var playlist = new Playlist
        {
            Name = "❤ Favorites",
            PlaylistType = "favorites",
            SortOrder = "original",
            CanAutoGrow = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        db.Playlists.Add(playlist);
        // Saves at once so the playlist gets its key before ReconcileAsync uses playlist.Id for
        // new entries.
        await db.SaveChangesAsync(ct);
        return playlist;
    }

    public async Task<Playlist> GetOrCreateAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await using var db = await _contexts.CreateDbContextAsync(ct);
            await using var transaction = db.Database.IsRelational()
                ? await db.Database.BeginTransactionAsync(ct)
                : null;
            var playlist = await LoadRoleAsync(db, ct);
            if (playlist is null)
            {
                // The navigation mutation scope opens only when the playlist is created, and it is
                // disposed after the commit at the end of this block.
                using var mutation = _navigation?.BeginMutation();
                playlist = await CreateRoleAsync(db, ct);
                if (transaction is not null)
                    await transaction.CommitAsync(ct);
            }
            else if (transaction is not null)
                await transaction.CommitAsync(ct);
            return playlist;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<Playlist> ReconcileAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Covers the whole reconciliation, including the commit, and is disposed on success or
            // failure.
            using var mutation = _navigation?.BeginMutation();
            await using var db = await _contexts.CreateDbContextAsync(ct);
            await using var transaction = db.Database.IsRelational()
                ? await db.Database.BeginTransactionAsync(ct)
                : null;
            var playlist = await LoadRoleAsync(db, ct) ?? await CreateRoleAsync(db, ct);

            var favorites = await db.Tracks.Where(x => x.IsFavorite)
                .OrderBy(x => x.Title).ThenBy(x => x.Id).ToListAsync(ct);
            // Works on a copy, so playlist.Tracks still holds the removed entries when the next
            // position is computed.
            var entries = playlist.Tracks.ToList();
            var wanted = favorites.Select(x => x.Id).ToHashSet();

            var removed = entries.Where(x => !wanted.Contains(x.TrackId)).ToArray();
            db.PlaylistTracks.RemoveRange(removed);
            entries.RemoveAll(x => !wanted.Contains(x.TrackId));

            var present = entries.Select(x => x.TrackId).ToHashSet();
            // The next position follows the highest stored one, including entries just removed.
            // The -1 default makes an empty playlist start at 0. Positions 0, 1 and 4 start new
            // entries at 5.
            var position = playlist.Tracks.Select(x => x.Position).DefaultIfEmpty(-1).Max() + 1;
            foreach (var track in favorites.Where(x => !present.Contains(x.Id)))
            {
                var entry = new PlaylistTrack
                {
                    PlaylistId = playlist.Id,
                    TrackId = track.Id,
                    Position = position++,
                    AddedAt = DateTime.UtcNow,
                    UserAdded = false
                };
                db.PlaylistTracks.Add(entry);
                entries.Add(entry);
            }

            // Commit additions/removals first, then assign an unambiguous positive
            // order. This avoids two surviving entries ever holding the same
            // temporary position while preserving stable identities.
            if (removed.Length > 0 || entries.Any(x => x.Id == 0))
                await db.SaveChangesAsync(ct);

            // The temporary base is above every stored position. With a maximum of 5 and four
            // entries it is 5 + 4 + 1 = 10, so the entries move to 10 through 13.
            var sequence = entries.Select(x => x.Position).DefaultIfEmpty(-1).Max() +
                           entries.Count + 1;
            var byTrack = entries.ToDictionary(x => x.TrackId);
            // Every favorite has an entry at this point. ToDictionary throws if two surviving
            // entries share a track id.
            var ordered = favorites.Select(x => byTrack[x.Id]).ToArray();
            for (var i = 0; i < ordered.Length; i++)
                ordered[i].Position = sequence + i;
            // The first save moves every entry to a temporary position. The second save writes the
            // final positions 0 to n-1, so no save gives a row a position another stored row still
            // holds.
            await db.SaveChangesAsync(ct);
            for (var i = 0; i < ordered.Length; i++)
                ordered[i].Position = i;
            playlist.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
            // Without a transaction, as on non-relational providers, each save above is applied on
            // its own.
            if (transaction is not null)
                await transaction.CommitAsync(ct);
            // The returned playlist lists only the surviving entries, in favorite order.
            playlist.Tracks = ordered.ToList();
            return playlist;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reads committed entries for the playlist in position order and projects the export fields of
    /// each track. An id with no entries gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<PlaylistExportTrack>> ReadSnapshotAsync(
        int playlistId,
        CancellationToken ct = default)
    {
        await using var db = await _contexts.CreateDbContextAsync(ct);
        var entries = await db.PlaylistTracks.AsNoTracking()
            .Where(x => x.PlaylistId == playlistId)
            .OrderBy(x => x.Position)
            .Select(x => new PlaylistExportTrack(
                x.Track.Id,
                x.Track.FilePath,
                x.Track.Artist,
                x.Track.Title,
                x.Track.DurationMs))
            .ToArrayAsync(ct);
        return Array.AsReadOnly(entries);
    }
}
