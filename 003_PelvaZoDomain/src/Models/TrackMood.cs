namespace PelvaZo.Domain.Models;

/// <summary>
/// A mood associated with a track.
/// </summary>
public class TrackMood
{
    public int Id { get; set; }
    public int Confidence { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Mood { get; set; } = string.Empty;
    public string? Source { get; set; }
    public int TrackId { get; set; }

    public Track Track { get; set; } = null!;
}
