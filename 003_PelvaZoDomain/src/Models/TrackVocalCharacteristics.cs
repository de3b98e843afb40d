namespace PelvaZo.Domain.Models;

/// <summary>
/// The vocal characteristics of a track.
/// </summary>
public class TrackVocalCharacteristics
{
    public int TrackId { get; set; }
    public string? PrimaryVocalist { get; set; }
    public string? VocalGender { get; set; }
    public int? VocalProminence { get; set; }
    public string? VocalStyle { get; set; }

    public Track Track { get; set; } = null!;
}
