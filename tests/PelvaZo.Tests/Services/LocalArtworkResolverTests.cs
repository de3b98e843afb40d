/*
 * Tests local artwork lookup over a temporary folder. Folder art is chosen by file name: "folder"
 * before "cover" (matched without regard to case), then any other image, skipping back and artist
 * images. Artist art uses the artist image. When no folder art applies, the picture embedded by
 * TagLib in an MP3 is read and cached as a file.
 */
using PelvaZo.Services.LocalArtwork;

namespace PelvaZo.Tests.Services;

public class LocalArtworkResolverTests
{
    /// <summary>
    /// The same bytes are written to every image file and embedded as the picture, so each
    /// byte-level assertion compares against this array.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];

    [Fact]
    public async Task Folder_art_prefers_folder_then_cover_names_and_skips_back_and_artist_images()
    {
        await using var host = await ServicesHost.CreateAsync();
        var resolver = host.Get<ILocalArtworkResolver>();
        var album = Directory.CreateDirectory(Path.Combine(host.Folder, "Album")).FullName;
        // aaa.jpg gives a non-preferred image that sorts ahead of the others, so each fallback
        // step can be seen.
        foreach (var name in new[] { "artist.jpg", "back.jpg", "Cover.png", "aaa.jpg" })
            File.WriteAllBytes(Path.Combine(album, name), Png);

        Assert.Equal(Path.Combine(album, "Cover.png"), resolver.ResolveAlbumArtFromFolder(album));
        Assert.Equal(Path.Combine(album, "artist.jpg"), resolver.ResolveArtistArt(album, "Grit Ridge"));
        File.Delete(Path.Combine(album, "Cover.png"));
        // With Cover.png gone and back.jpg and artist.jpg skipped, aaa.jpg is the only candidate
        // left.
        Assert.Equal(Path.Combine(album, "aaa.jpg"), resolver.ResolveAlbumArtFromFolder(album));
        File.WriteAllBytes(Path.Combine(album, "FOLDER.jpg"), Png);
        // Upper-case FOLDER.jpg is picked over aaa.jpg, so the name match ignores case.
        Assert.Equal(Path.Combine(album, "FOLDER.jpg"), resolver.ResolveAlbumArtFromFolder(album));
        // A folder that does not exist gives null rather than an exception.
        Assert.Null(resolver.ResolveArtistArt(Path.Combine(host.Folder, "missing"), "Grit Ridge"));
    }

    [Fact]
    public async Task Embedded_art_is_read_from_the_audio_file_and_cached_when_the_folder_has_none()
    {
        await using var host = await ServicesHost.CreateAsync();
        var resolver = host.Get<ILocalArtworkResolver>();
        var mp3 = Path.Combine(host.Folder, "song.mp3");
        // Ten silent MPEG-1 layer III frames (128 kbit/s, 44.1 kHz, 417 bytes each).
        File.WriteAllBytes(mp3, Enumerable.Range(0, 10).SelectMany(_ => new byte[] { 0xFF, 0xFB, 0x90, 0x64 }.Concat(new byte[413])).ToArray());
        // TagLib writes a front-cover picture with a PNG MIME type into the tag, so the resolver
        // has embedded art to find.
        using (var file = TagLib.File.Create(mp3))
        {
            file.Tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(Png)) { Type = TagLib.PictureType.FrontCover, MimeType = "image/png" }];
            file.Save();
        }

        Assert.Equal(Png, resolver.ExtractEmbeddedArtBytes(mp3));
        // The host folder holds no image files, so the embedded picture is used and written to a
        // cache file with a .png extension and the same bytes.
        var cached = resolver.ResolveAlbumArt(mp3);
        Assert.NotNull(cached);
        Assert.EndsWith(".png", cached);
        Assert.Equal(Png, File.ReadAllBytes(cached));
        // A path with no file behind it gives null.
        Assert.Null(resolver.ExtractEmbeddedArtBytes(Path.Combine(host.Folder, "notes.txt")));
    }
}
