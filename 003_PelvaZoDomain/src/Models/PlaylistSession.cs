namespace PelvaZo.Domain.Models;

/// <summary>
/// A listening session over a playlist, recording which tracks were played.
/// </summary>
public class PlaylistSession
{
    public int Id { get; set; }
    public bool IsActive { get; set; }
    public int PlaylistId { get; set; }
    public DateTime? ResetAt { get; set; }
    public string? ShuffleOrder { get; set; }
    public DateTime StartedAt { get; set; }

    public Playlist Playlist { get; set; } = null!;
    public ICollection<PlaylistSessionTrack> PlayedTracks { get; set; } = new List<PlaylistSessionTrack>();
}
