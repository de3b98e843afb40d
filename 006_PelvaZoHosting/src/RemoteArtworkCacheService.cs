/*
 * Serves track artwork from a remote server through RemoteArtworkCache, fetching each track's
 * image from the server's per-track artwork endpoint.
 */
using System.Net.Http;
using PelvaZo.Remote.Client;
using PelvaZo.Services.LocalArtwork;

namespace PelvaZo.Hosting;

internal sealed class RemoteArtworkCacheService(
    RemoteArtworkCache cache, Uri serverBaseAddress) : IArtworkCacheService
{
    public string? GetCachedPath(int trackId) =>
        cache.TryGetCachedPath(TrackArtworkPath(trackId));

    public async Task DownloadAndCacheAsync(
        int trackId, string imageUrl, CancellationToken ct = default)
    {
        // A relative imageUrl is resolved against the server base, and only its path and query are
        // fetched. An absolute URL with a different scheme, host or port is dropped silently.
        if (!Uri.TryCreate(serverBaseAddress, imageUrl, out var remote) ||
            !IsSameServer(remote)) return;
        await cache.GetOrFetchAsync(remote.PathAndQuery, ct)
            .ConfigureAwait(false);
    }

    public async Task<string?> GetOrExtractEmbeddedArtPathAsync(
        int trackId, string audioFilePath,
        CancellationToken ct = default)
    {
        // On a network error, or an HTTP timeout the caller did not cancel, it falls back to any
        // copy already cached. Cancellation by the caller propagates.
        try { return (await cache.GetOrFetchAsync(TrackArtworkPath(trackId), ct)
            .ConfigureAwait(false))?.Path; }
        catch (HttpRequestException)
        { return cache.TryGetCachedPath(TrackArtworkPath(trackId)); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { return cache.TryGetCachedPath(TrackArtworkPath(trackId)); }
    }

    private bool IsSameServer(Uri uri) =>
        string.Equals(uri.Scheme, serverBaseAddress.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(uri.Host, serverBaseAddress.Host, StringComparison.OrdinalIgnoreCase) &&
        uri.Port == serverBaseAddress.Port;

    /// <summary>
    /// For example, track 42 gives "/api/v1/tracks/42/artwork". The invariant culture keeps the
    /// digits ASCII.
    /// </summary>
    private static string TrackArtworkPath(int trackId) =>
        "/api/v1/tracks/{id}/artwork".Replace(
            "{id}",
            trackId.ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            StringComparison.Ordinal);
}
