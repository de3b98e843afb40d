/*
 * Places one entry at a Position within the queue session it belongs to. It may point to a track,
 * a playlist or neither, since both ids are nullable, and it carries its own duration and status.
 */
using PelvaZo.Domain.Enums;

namespace PelvaZo.Domain.Models;

/// <summary>
/// An entry in the play queue.
/// </summary>
public class QueueItem
{
    public int Id { get; set; }
    public DateTime AddedAt { get; set; }
    public int? DurationMs { get; set; }
    public string? GroupName { get; set; }
    /// <summary>
    /// Nullable, with GroupSourcePlaylist as its navigation, which stays null when no id is set.
    /// </summary>
    public int? GroupSourcePlaylistId { get; set; }
    public int? PlaylistId { get; set; }
    public int Position { get; set; }
    public int QueueSessionId { get; set; }
    /// <summary>Stored as its integer value.</summary>
    public QueueItemStatus Status { get; set; }
    public int? TrackId { get; set; }

    public Playlist? GroupSourcePlaylist { get; set; }
    public Playlist? Playlist { get; set; }
    public QueueSession QueueSession { get; set; } = null!;
    public Track? Track { get; set; }
}
