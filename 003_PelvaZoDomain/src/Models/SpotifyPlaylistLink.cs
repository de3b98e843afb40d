namespace PelvaZo.Domain.Models;

/// <summary>
/// Links a local playlist to the Spotify playlist it was imported from.
/// </summary>
public class SpotifyPlaylistLink
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public int PlaylistId { get; set; }
    public string SpotifyPlaylistId { get; set; } = string.Empty;
    public string SpotifyPlaylistName { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
