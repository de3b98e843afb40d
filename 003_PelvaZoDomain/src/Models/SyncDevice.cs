namespace PelvaZo.Domain.Models;

/// <summary>
/// A portable player or folder that playlists are synced to.
/// </summary>
public class SyncDevice
{
    public int Id { get; set; }
    public long? CapacityBytes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? FolderTemplate { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public string Name { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    /// <summary>The DAP sync target bound to this device; null until a target is attached.</summary>
    public Guid? TargetId { get; set; }

    public ICollection<SyncProfile> Profiles { get; set; } = new List<SyncProfile>();
}
