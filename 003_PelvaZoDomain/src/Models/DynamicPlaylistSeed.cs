namespace PelvaZo.Domain.Models;

public class DynamicPlaylistSeed
{
    public int Id { get; set; }
    public int PlaylistId { get; set; }
    
    /// <summary>
    /// Free-form string, not an enum, defaulting to empty rather than null.
    /// </summary>
    public string SeedType { get; set; } = string.Empty; // "Track", "Artist", "Subgenre", etc.
    public string? SeedValue { get; set; } // e.g. "Grit Ridge", "Chamber Pop"
    public int? SeedTrackId { get; set; }

    // Navigation properties
    public DynamicPlaylistConfig? Config { get; set; }
    public Track? SeedTrack { get; set; }
}
