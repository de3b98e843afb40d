namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Per-apply settings for artwork enrichment.
/// </summary>
/// <param name="DownloadsToCache">Whether image bytes are downloaded into the local cache.</param>
/// <param name="SyncsToMusicFolders">Whether downloaded images are synced alongside the music files.</param>
/// <param name="WritesNfoFiles">Whether NFO files are written after apply.</param>
/// <param name="ApprovedAlbumUrls">Album source URLs the user approved.</param>
/// <param name="ApprovedArtistUrls">Artist source URLs the user approved.</param>
public sealed record ArtworkApplyContext(
    bool DownloadsToCache,
    bool SyncsToMusicFolders,
    bool WritesNfoFiles,
    IReadOnlySet<string> ApprovedAlbumUrls,
    IReadOnlySet<string> ApprovedArtistUrls);
