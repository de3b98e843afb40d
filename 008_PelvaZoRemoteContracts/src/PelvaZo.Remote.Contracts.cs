/*
 * Immutable playlist request and response records: a playlist paired with its tracks, name and
 * description for create or update, batches of track ids to add or move, a single new position,
 * and a seed for a dynamic playlist.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using QRCoder;
namespace PelvaZo.Remote.Contracts
{
    public sealed record PlaylistDetailDto(
        PlaylistDto Playlist,
        IReadOnlyList<PlaylistTrackDto> Tracks);
    public sealed record CreatePlaylistDto(
        string Name,
        string Description);
    public sealed record UpdatePlaylistDto(
        string Name,
        string Description);
    public sealed record AddPlaylistTracksDto(
        IReadOnlyList<int> TrackIds);
    public sealed record MovePlaylistTrackDto(
        int NewPosition);
    public sealed record PlaylistTrackBatchDto(
        IReadOnlyList<int> TrackIds);
    public sealed record MovePlaylistTracksDto(
        IReadOnlyList<int> TrackIds,
        int Direction);
    /// <summary>
    /// SeedTrackId accepts null, and DisplayLabel may be left out, in which case it is null.
    /// </summary>
    public sealed record DynamicPlaylistSeedDto(
        string SeedType,
        string SeedValue,
        int? SeedTrackId,
        string? DisplayLabel = null);
}
