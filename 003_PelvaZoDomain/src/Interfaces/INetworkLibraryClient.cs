/*
 * Every call takes the DiscoveredServer explicitly, so no server is bound to the client. Protocol
 * identifies which network protocol an implementation speaks.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Protocol-agnostic client for reading a remote music library over HTTP.
/// </summary>
public interface INetworkLibraryClient
{
    NetworkProtocol Protocol { get; }

    Task<bool> PingAsync(DiscoveredServer server, CancellationToken ct = default);

    Task<IReadOnlyList<RemoteArtist>> GetArtistsAsync(DiscoveredServer server, CancellationToken ct = default);

    Task<IReadOnlyList<RemoteAlbum>> GetAlbumsAsync(DiscoveredServer server, CancellationToken ct = default);

    Task<IReadOnlyList<RemoteTrack>> GetTracksAsync(DiscoveredServer server, CancellationToken ct = default);

    /// <summary>
    /// Lists the tracks of one album by its string id, whereas GetTracksAsync takes no album.
    /// </summary>
    Task<IReadOnlyList<RemoteTrack>> GetAlbumTracksAsync(DiscoveredServer server, string albumId, CancellationToken ct = default);

    /// <summary>
    /// Tracks and albums are addressed by string ids on the remote server, not by the int ids used
    /// by the local library interfaces.
    /// </summary>
    Task<Stream> GetTrackStreamAsync(DiscoveredServer server, string trackId, CancellationToken ct = default);
}
