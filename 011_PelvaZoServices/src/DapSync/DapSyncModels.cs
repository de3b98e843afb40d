/*
 * Immutable records together describe one planned DAP sync: the target root, a settings
 * fingerprint, the files to write, each profile's ordered playlist references and the recovery
 * actions for interrupted work. The plan and file records copy their collections and playlist
 * bytes at construction, so the caller's later changes do not reach them.
 */
namespace PelvaZo.Services.DapSync;

internal sealed record DapPlannedFile(
    PelvaZo.Domain.Models.DapSyncFileKind Kind,
    string RelativePath,
    string DestinationPath,
    string? SourcePath,
    int? TrackId,
    int? ProfileId,
    PelvaZo.Domain.Models.DapFileFingerprint ExpectedFingerprint,
    DapObservedFileState ObservedDestination,
    DapOwnedFileSnapshot? PreviousOwnership,
    ReadOnlyMemory<byte> PlaylistBytes)
{
    /// <summary>
    /// Copies the bytes at construction so the record owns its buffer; a value set later through a
    /// with expression is stored as given, without this copy.
    /// </summary>
    public ReadOnlyMemory<byte> PlaylistBytes { get; init; } = PlaylistBytes.ToArray();
}

/// <summary>
/// The ordered reference list is stored as passed, unlike the lists in DapSyncPlan, which are
/// copied.
/// </summary>
internal sealed record DapPlannedProfile(
    int ProfileId,
    int PlaylistId,
    bool IncludePlaylistFile,
    IReadOnlyList<string> OrderedFileReferences);

/// <summary>
/// Intent is optional; TotalFiles counts an action only when it is FinishCheckpoint and has an
/// Intent.
/// </summary>
internal sealed record DapRecoveryAction(
    Guid EntryId,
    DapObservedFileState Final,
    DapObservedFileState Stage,
    DapRecoveryKind Action,
    string Reason,
    DapRecoveryIntent? Intent = null);

internal sealed record DapSyncPlan(
    PelvaZo.Domain.Models.DapSyncPreview Preview,
    string RootPath,
    string SettingsFingerprint,
    IReadOnlyList<DapPlannedFile> Files,
    IReadOnlyList<DapPlannedProfile> Profiles,
    IReadOnlyList<DapRecoveryAction> RecoveryActions)
{
    /// <summary>
    /// Counts every planned file once, plus each FinishCheckpoint recovery whose intent path no planned file
    /// already covers, compared with the target's path comparer. Example: 3 files and 2 FinishCheckpoint
    /// actions, one matching a planned path, gives 4.
    /// </summary>
    public int TotalFiles => Files.Count + RecoveryActions.Count(x =>
        x.Action == DapRecoveryKind.FinishCheckpoint &&
        x.Intent is not null &&
        !Files.Any(f => DapTargetAccess.PathComparer.Equals(f.RelativePath, x.Intent.RelativePath)));

    /// <summary>
    /// Each list is copied into a read-only array wrapper, so later changes to the caller's lists
    /// do not show up in the plan or in TotalFiles.
    /// </summary>
    public IReadOnlyList<DapPlannedFile> Files { get; init; } = Array.AsReadOnly(Files.ToArray());

    public IReadOnlyList<DapPlannedProfile> Profiles { get; init; } = Array.AsReadOnly(Profiles.ToArray());

    public IReadOnlyList<DapRecoveryAction> RecoveryActions { get; init; } = Array.AsReadOnly(RecoveryActions.ToArray());
}
