/*
 * Picks artwork for a track or artist. ResolveAlbumArt tries the audio file's folder first and
 * only when that finds nothing reads the embedded pictures with TagLib and writes them to the
 * cache through CacheEmbedded. Folder art is chosen by file stem: "folder", then each cover name
 * in order, then a stem containing "cover" or "front" without a non-cover word, then the first
 * image without one. ResolveArtistArt takes exact stems only. Images are listed in
 * case-insensitive name order, so ties resolve the same way every time.
 */
using System.Security.Cryptography;

namespace PelvaZo.Services.LocalArtwork;

/// <summary>
/// Finds album and artist art next to audio files, and reads the pictures embedded in them.
/// Embedded art that has to be handed out as a path is written once to a cache folder under the
/// system temp directory, named after a hash of its bytes.
/// </summary>
public sealed class LocalArtworkResolver : ILocalArtworkResolver
{
    /// <summary>
    /// Matched against the lower-cased extension, so ".JPG" counts.
    /// </summary>
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp"];

    /// <summary>
    /// Files outside this set are never opened; ExtractEmbeddedArtBytes returns null for them.
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".flac", ".m4a", ".m4b", ".mp4", ".aac", ".ogg", ".oga", ".opus", ".wma",
        ".wav", ".aif", ".aiff", ".ape", ".wv", ".mpc", ".dsf",
    };

    /// <summary>Front cover names, best first, after folder.*.</summary>
    private static readonly string[] CoverNames = ["cover", "front", "albumart", "album", "albumartsmall"];

    /// <summary>Words that mark an image as something other than the front cover.</summary>
    private static readonly string[] NonCoverWords = ["artist", "banner", "back", "background", "fanart", "logo", "clearart", "disc", "cdart", "inlay", "inside"];

    /// <summary>
    /// Every instance uses the same folder, so equal bytes from any track map to one file.
    /// </summary>
    private readonly string _cacheFolder = Path.Combine(Path.GetTempPath(), "PelvaZo", "embedded-art");

    public string? ResolveAlbumArt(string? audioFilePath)
    {
        if (string.IsNullOrWhiteSpace(audioFilePath))
            return null;
        var folder = Path.GetDirectoryName(audioFilePath);
        // A path with no directory part, such as a root, skips the folder search.
        var folderArt = string.IsNullOrEmpty(folder) ? null : ResolveAlbumArtFromFolder(folder);
        if (folderArt is not null)
            return folderArt;

        var embedded = ExtractEmbeddedArtBytes(audioFilePath);
        return embedded is null ? null : CacheEmbedded(embedded);
    }

    public string? ResolveAlbumArtFromFolder(string folderPath)
    {
        var images = ListImages(folderPath);
        if (images.Count == 0)
            return null;

        // An image named folder wins over every cover name, whatever its extension.
        var folderImage = images.FirstOrDefault(i => Stem(i).Equals("folder", StringComparison.OrdinalIgnoreCase));
        if (folderImage is not null)
            return folderImage;
        foreach (var name in CoverNames)
        {
            var match = images.FirstOrDefault(i => Stem(i).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                return match;
        }
        // Matches by containment: "front-cover.png" qualifies, while "back cover.jpg" is skipped
        // because it contains "back".
        var cover = images.FirstOrDefault(i => (Stem(i).Contains("cover", StringComparison.OrdinalIgnoreCase)
                                               || Stem(i).Contains("front", StringComparison.OrdinalIgnoreCase))
                                              && !LooksLikeNonCover(i));
        // Null when every image carries a non-cover word.
        return cover ?? images.FirstOrDefault(i => !LooksLikeNonCover(i));
    }

    public string? ResolveArtistArt(string? artistFolderPath, string? artistName)
    {
        if (string.IsNullOrWhiteSpace(artistFolderPath))
            return null;
        var images = ListImages(artistFolderPath);
        // Tried in order: artist, the given name, band, fanart; with no exact stem match there is
        // no fallback to other images.
        var names = new List<string> { "artist" };
        if (!string.IsNullOrWhiteSpace(artistName))
            names.Add(artistName.Trim());
        names.AddRange(["band", "fanart"]);
        foreach (var name in names)
        {
            var match = images.FirstOrDefault(i => Stem(i).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                return match;
        }
        return null;
    }

    /// <summary>
    /// Prefers the front cover picture over any other embedded one. Unreadable or corrupt files
    /// give null, like files without art.
    /// </summary>
    public byte[]? ExtractEmbeddedArtBytes(string? audioFilePath)
    {
        // These checks run before TagLib opens anything, so a missing or non-audio path never
        // reaches the try block.
        if (string.IsNullOrWhiteSpace(audioFilePath) || !File.Exists(audioFilePath)
            || !AudioExtensions.Contains(Path.GetExtension(audioFilePath)))
            return null;
        try
        {
            using var file = TagLib.File.Create(audioFilePath);
            var pictures = file.Tag.Pictures ?? [];
            // Pictures with no data are skipped in both searches.
            var picture = pictures.FirstOrDefault(p => p.Type == TagLib.PictureType.FrontCover && p.Data?.Count > 0)
                          ?? pictures.FirstOrDefault(p => p.Data?.Count > 0);
            return picture?.Data.Data;
        }
        catch (Exception ex) when (ex is TagLib.CorruptFileException or TagLib.UnsupportedFormatException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static List<string> ListImages(string folderPath)
    {
        if (!Directory.Exists(folderPath))
            return [];
        try
        {
            // Only the folder itself is listed, not its subfolders.
            return Directory.EnumerateFiles(folderPath)
                .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static string Stem(string path) => Path.GetFileNameWithoutExtension(path);

    private static bool LooksLikeNonCover(string path)
    {
        var stem = Stem(path);
        return NonCoverWords.Any(w => stem.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Writes the bytes once under their hash, with the extension their format implies.</summary>
    private string? CacheEmbedded(byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(_cacheFolder);
            // The name is the lower-case hex SHA-256 of the bytes plus an extension read from
            // them, so the same picture is written once and then reused.
            var path = Path.Combine(_cacheFolder, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() + ImageExtension(bytes));
            if (!File.Exists(path))
            {
                // The bytes go to a uniquely named temp file first, so the final name appears only
                // once the file is complete, even when two calls write the same picture.
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, path, overwrite: true);
            }
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Recognises PNG, GIF, WebP and BMP signatures; anything else, JPEG included, is given ".jpg".
    /// </summary>
    private static string ImageExtension(byte[] b) => b switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => ".png",
        [0x47, 0x49, 0x46, ..] => ".gif",
        [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => ".webp",
        [0x42, 0x4D, ..] => ".bmp",
        _ => ".jpg",
    };
}
