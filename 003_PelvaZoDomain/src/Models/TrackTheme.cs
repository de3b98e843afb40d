namespace PelvaZo.Domain.Models;

/// <summary>
/// A lyrical theme associated with a track.
/// </summary>
public class TrackTheme
{
    public int Id { get; set; }
    public int Confidence { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Source { get; set; }
    public string Theme { get; set; } = string.Empty;
    public int TrackId { get; set; }

    public Track Track { get; set; } = null!;
}
