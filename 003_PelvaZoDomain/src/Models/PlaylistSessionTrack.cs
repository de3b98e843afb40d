namespace PelvaZo.Domain.Models;

/// <summary>
/// A track played within a playlist session.
/// </summary>
public class PlaylistSessionTrack
{
    public int Id { get; set; }
    public DateTime PlayedAt { get; set; }
    public int SessionId { get; set; }
    public int TrackId { get; set; }

    public PlaylistSession Session { get; set; } = null!;
    public Track Track { get; set; } = null!;
}
