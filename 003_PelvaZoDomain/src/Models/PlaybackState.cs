/*
 * Persisted player state: the current track with optional playlist, queue session, queue item and
 * playlist session references, plus position, pause, shuffle, repeat, crossfade and volume
 * settings, update time and owning device.
 */
namespace PelvaZo.Domain.Models;

public class PlaybackState
{
    public int Id { get; set; }
    public int? CurrentTrackId { get; set; }
    public int? CurrentPlaylistId { get; set; }
    public int? CurrentQueueSessionId { get; set; }
    public int? CurrentQueueItemId { get; set; }
    public int? CurrentPlaylistSessionId { get; set; }
    public int CurrentPositionMs { get; set; }
    public bool IsPaused { get; set; }
    public bool ShuffleEnabled { get; set; }
    /// <summary>
    /// Repeat mode is held as text here, unlike the RepeatMode type the navigation context uses,
    /// and it starts as an empty string.
    /// </summary>
    public string RepeatMode { get; set; } = string.Empty;
    public bool CrossfadeEnabled { get; set; }
    public int CrossfadeDurationMs { get; set; }
    public double Volume { get; set; }
    public DateTime LastUpdatedAt { get; set; }
    public string? OwnerDeviceTokenId { get; set; }
    public string? OwnerDeviceName { get; set; }

    public Track? CurrentTrack { get; set; }
    public Playlist? CurrentPlaylist { get; set; }
    public QueueSession? CurrentQueueSession { get; set; }
    public PlaylistSession? CurrentPlaylistSession { get; set; }
}
