using System.Collections.Generic;

namespace PelvaZo.Remote.Server.Abstractions;

using PelvaZo.Remote.Contracts;

/// <summary>
/// Read-only playlist management. No create, edit, or delete member: list
/// and fetch only.
/// </summary>
public interface IRemotePlaylistQueryService
{
    /// <summary>
    /// Total playlist count, used alongside GetPlaylistsPageAsync to page the list.
    /// </summary>
    Task<int> GetPlaylistCountAsync(CancellationToken ct);

    /// <summary>
    /// Returns one page of playlists in summary form.
    /// </summary>
    Task<IReadOnlyList<PlaylistDto>> GetPlaylistsPageAsync(int page, int pageSize, CancellationToken ct);

    /// <summary>
    /// Returns null when no playlist has this id.
    /// </summary>
    Task<PlaylistDetailDto?> GetPlaylistAsync(int playlistId, CancellationToken ct);
}
