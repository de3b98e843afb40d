using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// ITagWritingService handles writing cached database metadata back to the physical 
/// audio files on disk. This bridges the gap between the central library database 
/// and individual files for portability and user control.
/// </summary>
public interface ITagWritingService
{
    /// <summary>
    /// Reads the track's file exactly once and returns the at-rest Artist and
    /// AlbumArtist tag values (input to the pre-write consent gate).
    /// </summary>
    Task<ArtistTagReadResult> ReadArtistTagsAsync(int trackId, CancellationToken ct = default);

    /// <summary>
    /// Writes only the named unprotected tag(s) for a track the user has already consented to.
    /// <paramref name="expected"/> is the snapshot read for consent; the write is rejected with a
    /// declined result if the file changed since the snapshot, the path is stale or extensionless,
    /// or a non-transformational divergence was never re-confirmed.
    /// </summary>
    Task<TagWriteResult> WriteArtistTagsAsync(
        int trackId,
        string expectedFilePath,
        ArtistTagValues expected,
        ArtistTagValues desired,
        bool updateArtist,
        bool updateAlbumArtist,
        CancellationToken ct = default);

    /// <summary>
    /// Writes all non-null/non-empty cached metadata values for the specified track to the physical file.
    /// Example: Title, Artist, Album, Genre, BPM, Rating, ArtworkUri, LyricsText, MusicVideoUri.
    /// </summary>
    Task<TagWriteResult> WriteTagsAsync(int trackId, CancellationToken ct = default);

    /// <summary>
    /// Optional batch entry point for writing multiple tracks.
    /// </summary>
    Task<BulkTagWriteResult> WriteTagsBatchAsync(
        IEnumerable<int> trackIds,
        IProgress<int>? progress = null,
        CancellationToken ct = default);
}
