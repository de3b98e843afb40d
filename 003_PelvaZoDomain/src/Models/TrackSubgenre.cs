namespace PelvaZo.Domain.Models;

/// <summary>
/// A subgenre associated with a track.
/// </summary>
public class TrackSubgenre
{
    public int Id { get; set; }
    public int Confidence { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Source { get; set; }
    public string Subgenre { get; set; } = string.Empty;
    public int TrackId { get; set; }

    public Track Track { get; set; } = null!;
}
