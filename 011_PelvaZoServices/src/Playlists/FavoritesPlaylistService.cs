using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists;

/// <summary>
/// The Favorites playlist operations, over the reconciler that owns the playlist and the export
/// coordinator that writes it out.
/// </summary>
public sealed class FavoritesPlaylistService(
    FavoritesPlaylistReconciler reconciler,
    IFavoritesExportCoordinator exports) : IFavoritesPlaylistService
{
    public Task<Playlist> GetOrCreateFavoritesPlaylistAsync(CancellationToken ct = default) =>
        reconciler.GetOrCreateAsync(ct);

    public Task SyncFavoritesPlaylistAsync(CancellationToken ct = default) =>
        reconciler.ReconcileAsync(ct);

    public Task ExportFavoritesAsync(string filePath, string format, bool useRelativePaths = false, CancellationToken ct = default) =>
        exports.ExportAsync(filePath, format, useRelativePaths, ct);
}
