namespace PelvaZo.Domain.Models;

/// <summary>
/// A track at a position in a playlist.
/// </summary>
public class PlaylistTrack
{
    public int Id { get; set; }
    public DateTime AddedAt { get; set; }
    public int PlaylistId { get; set; }
    public int Position { get; set; }
    public double? SimilarityScore { get; set; }
    public int TrackId { get; set; }
    public bool UserAdded { get; set; }

    public Playlist Playlist { get; set; } = null!;
    public Track Track { get; set; } = null!;
}
