/*
 * Changes tracks' favorite flags and raises FavoriteChanged once per track whose flag actually
 * changed. The event fires only after SaveChangesAsync succeeds, so listeners never hear of a
 * change that was not stored. Handlers run synchronously inside the call.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Services.Library;

/// <summary>Marks tracks as favorites and tells listeners about each track that changed.</summary>
public sealed class TrackFavoriteService(IDbContextFactory<PelvaZoDbContext> contextFactory) : ITrackFavoriteService
{
    public event EventHandler<TrackFavoriteChangedEventArgs>? FavoriteChanged;

    /// <summary>Flips the track's favorite flag and returns the new value; an unknown track stays false.</summary>
    public async Task<bool> ToggleFavoriteAsync(int trackId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var track = await db.Tracks.FirstOrDefaultAsync(t => t.Id == trackId, cancellationToken);
        // An unknown track returns false without raising the event.
        if (track is null)
            return false;
        track.IsFavorite = !track.IsFavorite;
        await db.SaveChangesAsync(cancellationToken);
        Raise(trackId, track.IsFavorite);
        return track.IsFavorite;
    }

    public async Task SetFavoritesAsync(IReadOnlyCollection<int> trackIds, bool isFavorite, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Only tracks whose flag differs are loaded. Unknown ids, ids already at the target value
        // and repeated ids therefore raise no extra event.
        var tracks = await db.Tracks.Where(t => trackIds.Contains(t.Id) && t.IsFavorite != isFavorite)
            .ToListAsync(cancellationToken);
        foreach (var track in tracks)
            track.IsFavorite = isFavorite;
        await db.SaveChangesAsync(cancellationToken);
        foreach (var track in tracks)
            Raise(track.Id, isFavorite);
    }

    /// <summary>
    /// An exception in a handler reaches the caller even though the save has already happened.
    /// </summary>
    private void Raise(int trackId, bool isFavorite) =>
        FavoriteChanged?.Invoke(this, new TrackFavoriteChangedEventArgs(trackId, isFavorite));
}
