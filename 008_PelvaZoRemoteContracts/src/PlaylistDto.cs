namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Lightweight view of a playlist for list endpoints.
///
/// <para>
/// <see cref="LastPlayedAt"/> and <see cref="ThumbnailTrackId"/> are
/// nullable: empty playlists have neither a play history nor a
/// representative track.
/// </para>
/// </summary>
public sealed record PlaylistDto(
    int Id,
    string Name,
    string? Description,
    string PlaylistType, // string on the wire so JSON name conventions apply
    int TrackCount,
    int PlayCount,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    DateTime? LastPlayedAt,
    int? ThumbnailTrackId);

/// <summary>
/// One row from a playlist's track list. Position-in-playlist plus the
/// standard <see cref="TrackDto"/> view for display.
/// </summary>
public sealed record PlaylistTrackDto(
    int Id,
    int Position,
    TrackDto Track);
