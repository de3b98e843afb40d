using System.Net.Http;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.LocalArtwork;

/// <summary>
/// Artwork files kept per track in the storage profile's artwork folder: downloaded images, and
/// the picture embedded in a track's tags written out once.
/// </summary>
public sealed class ArtworkCacheService(
    AppStorageProfile storageProfile,
    ILocalArtworkResolver resolver,
    IHttpClientFactory? httpClientFactory = null) : IArtworkCacheService
{
    private string Folder => storageProfile.ArtworkCacheDirectoryPath;

    /// <summary>The cached image's path, or null when the track has none yet.</summary>
    public string GetCachedPath(int trackId)
    {
        var path = PathFor(trackId);
        return File.Exists(path) ? path : null!;
    }

    public async Task DownloadAndCacheAsync(int trackId, string imageUrl, CancellationToken ct = default)
    {
        if (httpClientFactory is null || !Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri))
            return;
        var bytes = await httpClientFactory.CreateClient(nameof(ArtworkCacheService)).GetByteArrayAsync(uri, ct);
        await WriteAsync(trackId, bytes, ct);
    }

    /// <summary>The cached copy, else the folder's cover image, else the embedded picture written out; null when there is none.</summary>
    public async Task<string> GetOrExtractEmbeddedArtPathAsync(int trackId, string audioFilePath, CancellationToken ct = default)
    {
        if (GetCachedPath(trackId) is { } cached)
            return cached;
        if (resolver.ResolveAlbumArt(audioFilePath) is { } folderArt)
            return folderArt;
        var embedded = resolver.ExtractEmbeddedArtBytes(audioFilePath);
        if (embedded is null || embedded.Length == 0)
            return null!;
        await WriteAsync(trackId, embedded, ct);
        return PathFor(trackId);
    }

    private string PathFor(int trackId) => Path.Combine(Folder, $"{trackId}.img");

    private async Task WriteAsync(int trackId, byte[] bytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        await File.WriteAllBytesAsync(PathFor(trackId), bytes, ct);
    }
}
