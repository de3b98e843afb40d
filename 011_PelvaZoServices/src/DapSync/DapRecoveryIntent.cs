/*
 * Copies a sync entry's state and a target id into an immutable record, folding the expected and
 * previous length-and-hash pairs into fingerprints.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.DapSync;

internal sealed record DapRecoveryIntent(Guid RunId, Guid TargetId, string RelativePath,
    string StagingRelativePath, DapSyncFileKind Kind, DapSyncEntryPhase Phase,
    DapFileFingerprint Expected, DapFileFingerprint? Previous, int? TrackId, int? ProfileId,
    string? SourcePath, bool StageCreationConfirmed)
{
    /// <summary>
    /// Previous is built only when PreviousSha256 is set, and a missing PreviousLength then becomes
    /// 0, so a null length with a hash gives a fingerprint of length 0.
    /// </summary>
    public static DapRecoveryIntent Capture(DapSyncEntry entry, Guid target) => new(entry.RunId,
        target, entry.RelativePath, entry.StagingRelativePath, entry.Kind, entry.Phase,
        new DapFileFingerprint(entry.ExpectedLength, entry.ExpectedSha256!),
        entry.PreviousSha256 is null ? null : new DapFileFingerprint(entry.PreviousLength.GetValueOrDefault(),
            entry.PreviousSha256), entry.TrackId, entry.ProfileId, entry.SourcePath,
        entry.StageCreationConfirmed);
}
