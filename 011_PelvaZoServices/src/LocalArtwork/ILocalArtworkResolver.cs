namespace PelvaZo.Services.LocalArtwork;

/// <summary>
/// Derives album and artist art from audio files on disk when the media server has no artwork.
/// All paths are read-locally.
/// </summary>
public interface ILocalArtworkResolver
{
    /// <summary>
    /// Returns the display art path for a track from its folder, else embedded media art when present;
    /// null when neither exists.
    /// </summary>
    string? ResolveAlbumArt(string? audioFilePath);

    /// <summary>
    /// FOLDER.* then front cover heuristics then first non-background-looking image in a folder
    /// (excludes artist.jpg / banner / back).
    /// </summary>
    string? ResolveAlbumArtFromFolder(string folderPath);

    /// <summary>
    /// Art-sidecar heuristics for a single artist directory. Null when the folder does not
    /// exist or contains no artist art.
    /// </summary>
    /// <param name="artistFolderPath">The artist's directory.</param>
    /// <param name="artistName">The artist's display name.</param>
    /// <returns>An absolute path to the first artist art sidecar found, or null.</returns>
    string? ResolveArtistArt(string? artistFolderPath, string? artistName);

    /// <summary>
    /// Extracts embedded picture bytes from a supported audio file.
    /// Returns null when the file does not exist, has an unsupported extension, or carries no embedded art.
    /// </summary>
    byte[]? ExtractEmbeddedArtBytes(string? audioFilePath);
}
