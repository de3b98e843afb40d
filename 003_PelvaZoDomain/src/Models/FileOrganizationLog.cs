namespace PelvaZo.Domain.Models;

/// <summary>
/// One file handled by a file organization session: where it was, where it went, and the backup kept for undo.
/// </summary>
public class FileOrganizationLog
{
    public int Id { get; set; }
    public long BackupBytes { get; set; }
    public bool BackupDiscardPending { get; set; }
    public string? BackupHash { get; set; }
    public string? BackupPath { get; set; }
    public string? Error { get; set; }
    public string NewPath { get; set; } = string.Empty;
    public string OriginalPath { get; set; } = string.Empty;
    public string Phase { get; set; } = "Legacy";
    public DateTime? RevertedAt { get; set; }
    public int SessionId { get; set; }
    public string? SkipReason { get; set; }
    public string? SourceHash { get; set; }
    public string? TemporaryPath { get; set; }
    public int TrackId { get; set; }
    public bool WasMoved { get; set; }

    public FileOrganizationSession Session { get; set; } = null!;
    /// <summary>Not mapped: TrackId carries no foreign key.</summary>
    public Track? Track { get; set; }
}
