/*
 * One stored record per track playback, with optional playlist and queue references, play length,
 * completion and skip flags and any rating given.
 */
namespace PelvaZo.Domain.Models;

public class PlayHistory
{
    public int Id { get; set; }
    public int TrackId { get; set; }
    public int? PlaylistId { get; set; }
    public DateTime PlayedAt { get; set; }
    public int? PlayDurationMs { get; set; }
    public bool WasCompleted { get; set; }
    public bool WasSkipped { get; set; }
    public int? UserRatingGiven { get; set; }
    public int? QueueId { get; set; }

    public Track? Track { get; set; }
    public Playlist? Playlist { get; set; }
}
