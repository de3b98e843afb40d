/*
 * Forwards album id encoding and decoding of a title and artist pair to the contracts'
 * RemoteAlbumId.
 */
namespace PelvaZo.Remote.Server;

public static class AlbumIdCodec
{
    public static string Encode(string title, string artist) => PelvaZo.Remote.Contracts.RemoteAlbumId.Encode(title, artist);

    public static bool TryDecode(string id, out string? title, out string? artist) => PelvaZo.Remote.Contracts.RemoteAlbumId.TryDecode(id, out title, out artist);
}
