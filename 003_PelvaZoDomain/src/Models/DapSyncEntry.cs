/*
 * Mutable per-file record within a sync run, linked by RunId, tracking path, phase, and the
 * expected length and SHA-256.
 */
namespace PelvaZo.Domain.Models;

public sealed class DapSyncEntry
{
    public Guid Id { get; set; }
    public Guid RunId { get; set; }
    public string RelativePath { get; set; } = "";
    public string PathKey { get; set; } = "";
    public string? SourcePath { get; set; }
    public string? StagingRelativePath { get; set; }
    public bool StageCreationConfirmed { get; set; }
    public DapSyncFileKind Kind { get; set; }
    public DapSyncEntryPhase Phase { get; set; }
    public long ExpectedLength { get; set; }
    public string ExpectedSha256 { get; set; } = "";
    /// <summary>
    /// The previous hash and length are nullable, so absent prior data stays distinct from an empty
    /// string or zero length.
    /// </summary>
    public string? PreviousSha256 { get; set; }
    public long? PreviousLength { get; set; }
    public bool ObservedExists { get; set; }
    public int? TrackId { get; set; }
    public int? ProfileId { get; set; }
    public string? Error { get; set; }
    public DateTime? CompletedAt { get; set; }
}
