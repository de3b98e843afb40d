namespace PelvaZo.Domain.Interfaces;

// Saves downloaded album and artist artwork and writes album/artist NFO files.
public interface IArtworkPersistenceService
{
    /// <summary>
    /// Artwork saving takes a track file path, while the NFO writers take folder paths.
    /// </summary>
    Task SyncAlbumArtworkAsync(string trackFilePath, string imageUrl, CancellationToken ct);

    Task SyncArtistArtworkAsync(string trackFilePath, string artistName, string imageUrl, CancellationToken ct);

    Task WriteAlbumNfoAsync(string albumDir, string albumTitle, string artistName, int? year, string? primaryGenre, CancellationToken ct);

    Task WriteArtistNfoAsync(string artistFolderPath, string artistName, CancellationToken ct);
}
