/*
 * Declares async artwork lookups by integer track id or string album id, each yielding raw bytes
 * with a content type, or null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PelvaZo.Remote.Server.Abstractions;

public interface IRemoteArtworkProvider
{
    Task<RemoteArtwork?> GetTrackArtworkAsync(int trackId, CancellationToken ct);

    Task<RemoteArtwork?> GetAlbumArtworkAsync(string albumId, CancellationToken ct);
}

public sealed record RemoteArtwork(byte[] Bytes, string ContentType);
