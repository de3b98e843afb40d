using System.Collections.Generic;

namespace PelvaZo.Domain.Models
{
    /// <summary>
    /// Immutable snapshot of check track attributes from ManagedTrack.
    /// Used to pass track attributes between services without entity coupling.
    /// </summary>
    public record TrackSnapshot(
        int? Bpm,
        int? EnergyLevel,
        int? Brightness,
        int? Warmth,
        int? DistortionLevel,
        int? DynamicRange,
        int? VocalProminence,
        IReadOnlyList<string> Genres,
        IReadOnlyList<string> Moods,
        IReadOnlyList<string> Themes,
        IReadOnlyList<string> Instruments,
        string? VocalGender,
        string? VocalStyle,
        string? ProductionStyle,
        IReadOnlyList<string>? Subgenres = null,
        int? VocalCharacteristicsProminence = null,
        int? ProductionQuality = null,
        string? Language = null,
        string? MusicVideoUrl = null,
        string? ArtworkUrl = null);
}
