namespace PelvaZo.Domain.Models;

/// <summary>
/// The production style of a track.
/// </summary>
public class TrackProductionStyle
{
    public int TrackId { get; set; }
    public int? ProductionQuality { get; set; }
    public string? ProductionStyle { get; set; }

    public Track Track { get; set; } = null!;
}
