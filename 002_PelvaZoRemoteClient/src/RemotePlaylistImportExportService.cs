/*
 * Imports and exports playlist files by moving their text to and from the server. The four public
 * methods only choose the format string, "m3u" or "pls", and pass it on. Export has the injected
 * writer produce the file, with the content coming from a callback that downloads the server's
 * rendering. Import reads the local file, sends its text with the file name as the playlist name,
 * and maps the returned DTO to a domain Playlist.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

public sealed class RemotePlaylistImportExportService : IPlaylistImportExportService
{
    private readonly RemoteClient _client;
    private readonly IPlaylistExportFileWriter _writer;

    public RemotePlaylistImportExportService(
        RemoteClient client,
        IPlaylistExportFileWriter writer)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _writer = writer;
    }

    public Task ExportToM3UAsync(int playlistId, string filePath, CancellationToken cancellationToken = default)
        => ExportAsync(playlistId, "m3u", filePath, cancellationToken);

    public Task ExportToPLSAsync(int playlistId, string filePath, CancellationToken cancellationToken = default)
        => ExportAsync(playlistId, "pls", filePath, cancellationToken);

    public Task<Playlist> ImportFromM3UAsync(string filePath, CancellationToken cancellationToken = default)
        => ImportAsync("m3u", filePath, cancellationToken);

    public Task<Playlist> ImportFromPLSAsync(string filePath, CancellationToken cancellationToken = default)
        => ImportAsync("pls", filePath, cancellationToken);

    private async Task ExportAsync(int playlistId, string format, string filePath, CancellationToken cancellationToken)
    {
        // The callback ignores its first argument and forwards the writer's token to the server
        // request, so cancellation reaches the download.
        await _writer.WriteAsync(
            filePath,
            async (_, token) => await _client.ExportPlaylistAsync(playlistId, format, token).ConfigureAwait(false),
            ct: cancellationToken).ConfigureAwait(false);
    }

    private async Task<Playlist> ImportAsync(string format, string filePath, CancellationToken cancellationToken)
    {
        var content = await File.ReadAllTextAsync(filePath, cancellationToken).ConfigureAwait(false);
        // "/music/Road Trip.m3u" gives the name "Road Trip".
        var name = Path.GetFileNameWithoutExtension(filePath);
        var dto = await _client.ImportPlaylistAsync(
            new PlaylistTransferDto(format, name, content),
            cancellationToken).ConfigureAwait(false);

        // A null reply becomes an exception, because the method promises a non-null Playlist.
        return dto is null
            ? throw new InvalidOperationException("Server did not return the imported playlist.")
            : Map(dto);
    }

    /// <summary>
    /// Copies only summary fields; neither tracks nor a track count are set on the result.
    /// </summary>
    private static Playlist Map(PlaylistDto dto) => new()
    {
        Id = dto.Id,
        Name = dto.Name,
        Description = dto.Description,
        PlaylistType = dto.PlaylistType,
        PlayCount = dto.PlayCount,
        CreatedAt = dto.CreatedAt,
        UpdatedAt = dto.UpdatedAt,
        LastPlayedAt = dto.LastPlayedAt,
        ThumbnailTrackId = dto.ThumbnailTrackId,
    };
}
