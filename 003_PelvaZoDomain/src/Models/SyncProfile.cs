namespace PelvaZo.Domain.Models;

/// <summary>
/// A playlist assigned to a sync device.
/// </summary>
public class SyncProfile
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public bool IncludePlaylistFile { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public int PlaylistId { get; set; }

    public SyncDevice Device { get; set; } = null!;
    public Playlist Playlist { get; set; } = null!;
}
