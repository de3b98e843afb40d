namespace PelvaZo.Domain.Models;

/// <summary>
/// Represents a genre associated with a track.
/// Many-to-many relationship with Track.
/// </summary>
public class TrackGenre
{
    /// <summary>
    /// Gets or sets the unique identifier.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the track ID.
    /// </summary>
    public int TrackId { get; set; }

    /// <summary>
    /// Gets or sets the genre name.
    /// </summary>
    public string Genre { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether this is a primary/main genre.
    /// </summary>
    public bool IsPrimary { get; set; }

    /// <summary>
    /// Gets or sets the confidence level (0-100).
    /// </summary>
    public int Confidence { get; set; }

    /// <summary>
    /// Gets or sets the source of this genre assignment.
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// Gets or sets the creation date.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets the track navigation property.
    /// </summary>
    public Track Track { get; set; } = null!;
}
