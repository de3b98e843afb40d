/*
 * Gives favorites on top of the remote playlist services. It looks for the server playlist whose
 * type is "favorites", ignoring case, and fetches its full form. When none exists, it returns an
 * unsaved placeholder with Id 0. Syncing does nothing. Export checks the options, writes a minimal
 * empty file itself for the placeholder, and otherwise passes the real playlist id to the transfer
 * service.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using System.Text;

namespace PelvaZo.Remote.Client;

public sealed class RemoteFavoritesPlaylistService : IFavoritesPlaylistService
{
    private IPlaylistService playlists;

    private IPlaylistImportExportService transfers;

    private IPlaylistExportFileWriter writer;

    public RemoteFavoritesPlaylistService(IPlaylistService playlists, IPlaylistImportExportService transfers, IPlaylistExportFileWriter writer)
    {
        this.playlists = playlists;
        this.transfers = transfers;
        this.writer = writer;
    }

    public async Task<Playlist> GetOrCreateFavoritesPlaylistAsync(CancellationToken ct = default)
    {
        List<Playlist> all = await playlists.GetAllPlaylistsAsync(ct);
        // If more than one playlist has the favorites type, the first one in list order is used.
        Playlist summary = all.FirstOrDefault(item => string.Equals(item.PlaylistType, "favorites", StringComparison.OrdinalIgnoreCase));
        if (summary is null)
        {
            // Returned without any call to save it. Id 0 is what ExportFavoritesAsync checks to
            // tell the placeholder from a real playlist.
            return new Playlist
            {
                Id = 0,
                Name = "❤ Favorites",
                PlaylistType = "favorites"
            };
        }

        // If fetching by id returns null, the summary from the list is returned instead.
        return await playlists.GetPlaylistByIdAsync(summary.Id, ct) ?? summary;
    }

    public Task SyncFavoritesPlaylistAsync(CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    public async Task ExportFavoritesAsync(string filePath, string format, bool useRelativePaths = false, CancellationToken ct = default)
    {
        // Relative paths are rejected before the format is checked.
        if (useRelativePaths)
        {
            throw new NotSupportedException("Server audio paths cannot be converted to client-relative paths.");
        }

        // For example, " M3U8 " becomes "m3u8". Only m3u, m3u8 and pls pass the check that
        // follows.
        string normalizedFormat = format.Trim().ToLowerInvariant();
        if (normalizedFormat != "m3u" && normalizedFormat != "m3u8" && normalizedFormat != "pls")
        {
            throw new ArgumentException("Unsupported playlist format.", "format");
        }

        Playlist favorites = await GetOrCreateFavoritesPlaylistAsync(ct);
        if (favorites.Id == 0)
        {
            // For the placeholder, this builds a valid zero-entry playlist: a PLS header with
            // NumberOfEntries=0, or just the EXTM3U header for both m3u formats.
            string empty = normalizedFormat == "pls" ? "[playlist]\nNumberOfEntries=0\nVersion=2\n" : "#EXTM3U\n";
            // The UTF-8 byte-order mark is placed before the text bytes.
            byte[] bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(empty)).ToArray();
            // The content delegate ignores its arguments and returns the same prebuilt bytes.
            await writer.WriteAsync(filePath, (string _, CancellationToken _) => Task.FromResult<ReadOnlyMemory<byte>>(bytes), null, ct);
            return;
        }

        if (normalizedFormat == "pls")
        {
            await transfers.ExportToPLSAsync(favorites.Id, filePath, ct);
        }
        else
        {
            await transfers.ExportToM3UAsync(favorites.Id, filePath, ct);
        }
    }
}
