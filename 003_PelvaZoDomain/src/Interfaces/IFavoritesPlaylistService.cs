/*
 * Contract for the favorites playlist: get or create it, sync it, and export favorites to a file
 * in a caller-chosen format.
 */
using System.Threading;
using System.Threading.Tasks;
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IFavoritesPlaylistService
{
    Task<Playlist> GetOrCreateFavoritesPlaylistAsync(CancellationToken ct = default);
    Task SyncFavoritesPlaylistAsync(CancellationToken ct = default);
    Task ExportFavoritesAsync(string filePath, string format, bool useRelativePaths = false, CancellationToken ct = default);
}
