/*
 * Mutable record of a file published to a sync target, with its path, kind, SHA-256, byte length
 * and publish time.
 */
namespace PelvaZo.Domain.Models;

public sealed class DapSyncOwnedFile
{
    public Guid Id { get; set; }
    public Guid TargetId { get; set; }
    public string RelativePath { get; set; } = "";
    public string PathKey { get; set; } = "";
    public DapSyncFileKind Kind { get; set; }
    public string Sha256 { get; set; } = "";
    public long ByteLength { get; set; }
    public DateTime PublishedAt { get; set; }
    public int? TrackId { get; set; }
    public int? ProfileId { get; set; }
}
