/*
 * Finds cover art for a track id or an encoded album id by looking up a matching track's audio
 * file path in the database and loading art for that file. A sidecar image found by the local
 * artwork resolver is preferred; otherwise embedded art bytes from the audio file are used. Every
 * miss returns null rather than throwing: an unknown track, an undecodable album id, a missing
 * audio file, or no art at all.
 */
using PelvaZo.Data;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Services.LocalArtwork;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Remote.Server.Internal;

internal sealed class RemoteArtworkProvider : IRemoteArtworkProvider
{
    private readonly IDbContextFactory<PelvaZoDbContext> _factory;
    private readonly ILocalArtworkResolver _resolver;

    public RemoteArtworkProvider(IDbContextFactory<PelvaZoDbContext> factory, ILocalArtworkResolver resolver)
    {
        _factory = factory;
        _resolver = resolver;
    }

    public async Task<RemoteArtwork?> GetTrackArtworkAsync(int trackId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var path = await db.Tracks.AsNoTracking()
            .Where(t => t.Id == trackId)
            .Select(t => t.FilePath)
            .FirstOrDefaultAsync(ct);
        return path is null ? null : LoadFromAudioFile(path);
    }

    public async Task<RemoteArtwork?> GetAlbumArtworkAsync(string albumId, CancellationToken ct)
    {
        if (!AlbumIdCodec.TryDecode(albumId, out var title, out var artist))
            return null;

        await using var db = await _factory.CreateDbContextAsync(ct);
        // Matches the album title plus the artist as either album artist or track artist, and
        // takes whichever matching track the query returns first.
        var path = await db.Tracks.AsNoTracking()
            .Where(t => t.Album == title && (t.AlbumArtist == artist || t.Artist == artist))
            .Select(t => t.FilePath)
            .FirstOrDefaultAsync(ct);
        return path is null ? null : LoadFromAudioFile(path);
    }

    private RemoteArtwork? LoadFromAudioFile(string audioFilePath)
    {
        // A path still stored in the database but no longer on disk yields no artwork, even if a
        // sidecar image exists.
        if (!File.Exists(audioFilePath))
            return null;

        var albumArtPath = _resolver.ResolveAlbumArt(audioFilePath);
        if (albumArtPath is not null && File.Exists(albumArtPath))
        {
            var data = File.ReadAllBytes(albumArtPath);
            return new RemoteArtwork(data, GuessImageMime(albumArtPath));
        }

        var embedded = _resolver.ExtractEmbeddedArtBytes(audioFilePath);
        // A null or empty byte array means the file has no embedded art.
        if (embedded is { Length: > 0 })
        {
            // Embedded frames are treated as JPEG.
            return new RemoteArtwork(embedded, "image/jpeg");
        }

        return null;
    }

    /// <summary>
    /// The MIME type is chosen from the extension case-insensitively, e.g. Cover.PNG gives
    /// image/png; any other extension falls back to image/jpeg.
    /// </summary>
    private static string GuessImageMime(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "image/jpeg",
        };
}
