namespace PelvaZo.Services.LocalArtwork;

/// <summary>
/// Converts each internet artwork URL into exactly one retained product resource before UI code can display it.
/// The returned path is owned by the common artwork path contract and may come from either the native-server asset
/// store or the immutable platform cache used when the generic first-run server URL is still transitional.
/// </summary>
public interface IArtworkCacheService
{
    /// <summary>Returns the content-keyed platform cache path for legacy callers; persisted album rows use album sync.</summary>
    string GetCachedPath(int trackId);

    /// <summary>
    /// Downloads, validates, and atomically stores the first valid artwork candidate. If the selected server is not
    /// authoritative, its albums are adopted from the calling device before that selected server's resource write.
    /// Invalid candidates and transport failures fall back to the caller's existing artwork at the UI layer.
    /// </summary>
    Task DownloadAndCacheAsync(int trackId, string imageUrl, CancellationToken ct = default);

    /// <summary>
    /// Selects embedded audio art through the same store. Native-server and adoption media bytes may already be the
    /// validated embedded image; URL and resource responses also pass the ordinary PNG/JPEG/WebP validation.
    /// </summary>
    Task<string> GetOrExtractEmbeddedArtPathAsync(int trackId, string audioFilePath, CancellationToken ct = default);
}
