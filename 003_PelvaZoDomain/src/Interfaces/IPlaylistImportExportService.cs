/*
 * Exports a playlist by id to an M3U or PLS file path, and imports either format, returning a
 * Playlist.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IPlaylistImportExportService
{
    Task ExportToM3UAsync(int playlistId, string filePath, CancellationToken cancellationToken = default);

    Task ExportToPLSAsync(int playlistId, string filePath, CancellationToken cancellationToken = default);

    Task<Playlist> ImportFromM3UAsync(string filePath, CancellationToken cancellationToken = default);

    Task<Playlist> ImportFromPLSAsync(string filePath, CancellationToken cancellationToken = default);
}
