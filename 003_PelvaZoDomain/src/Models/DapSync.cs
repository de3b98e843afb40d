/*
 * Records carry a device sync through its stages: a preview of planned item actions with
 * free-space figures, progress during a run, the final result with its problem items, and the
 * current run state. Preview and result copy their incoming lists into read-only arrays, so later
 * changes to the caller's list do not show.
 */
namespace PelvaZo.Domain.Models;

public sealed record DapSyncPreview(
    Guid Token,
    int DeviceId,
    Guid TargetId,
    DateTimeOffset ExpiresAt,
    long RequiredFreeBytes,
    long FreeBytes,
    IReadOnlyList<DapSyncPreviewItem> Items)
{
    public IReadOnlyList<DapSyncPreviewItem> Items { get; init; } = Array.AsReadOnly(Items.ToArray());

    /// <summary>
    /// Any conflict item blocks execution, as does too little space; for example, 100 free bytes
    /// against 120 required gives false.
    /// </summary>
    public bool CanExecute => !Items.Any(x => x.Action == DapSyncAction.Conflict) &&
                              FreeBytes >= RequiredFreeBytes;

    /// <summary>
    /// Retained items are skipped, OfType&lt;int&gt; drops any null track id, and each track counts
    /// once however many items it has.
    /// </summary>
    public int TrackCount => Items
        .Where(x => x.Action != DapSyncAction.Retained)
        .Select(x => x.TrackId)
        .OfType<int>()
        .Distinct()
        .Count();

    /// <summary>
    /// Replacing an owned file counts as a copy.
    /// </summary>
    public int CopyCount => Items.Count(x => x.Action is DapSyncAction.Copy or DapSyncAction.ReplaceOwned);
    public int RetainedCount => Items.Count(x => x.Action == DapSyncAction.Retained);
}

public sealed record DapSyncProgress(
    Guid RunId,
    int DeviceId,
    DapSyncPhase Phase,
    int CompletedFiles,
    int TotalFiles,
    long ProcessedBytes,
    long TotalBytes,
    string CurrentPath);

public sealed record DapSyncResult(
    Guid RunId,
    int DeviceId,
    Guid TargetId,
    DapSyncOutcome Outcome,
    int CompletedFiles,
    int TotalFiles,
    IReadOnlyList<DapSyncPreviewItem> Problems,
    DateTimeOffset FinishedAt)
{
    public IReadOnlyList<DapSyncPreviewItem> Problems { get; init; } = Array.AsReadOnly(Problems.ToArray());
}

public sealed record DapSyncRunState(
    Guid? RunId,
    int? DeviceId,
    bool IsActive,
    DapSyncProgress Progress);
