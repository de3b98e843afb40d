namespace PelvaZo.Domain.Models;

/// <summary>
/// A track copied to a sync device, with its path on the device.
/// </summary>
public class SyncLog
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public string DevicePath { get; set; } = string.Empty;
    public DateTime SyncedAt { get; set; }
    public int TrackId { get; set; }

    public SyncDevice Device { get; set; } = null!;
    public Track Track { get; set; } = null!;
}
