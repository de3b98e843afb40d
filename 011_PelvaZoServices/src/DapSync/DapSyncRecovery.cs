/*
 * Recovers sync entries that earlier runs against a target left unfinished. InspectAsync only
 * reads: it loads every entry for the target whose phase is neither Completed nor RestartRequired,
 * observes the recorded destination and staging files, and classifies each entry as
 * FinishCheckpoint, RestartCopy or Conflict. ApplyAsync later takes those actions from a plan,
 * re-reads the stored intent, re-observes the files, and aborts if anything differs from what
 * inspection saw. Both methods resolve paths through Destination and StagePath, which reject
 * recorded paths that do not round-trip or do not follow the owned staging-name pattern.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using System.IO.Abstractions;

namespace PelvaZo.Services.DapSync;

internal sealed class DapSyncRecovery(
    IDbContextFactory<PelvaZoDbContext> contexts, IFileSystem files, DapTargetAccess targets,
    DapFileFingerprinting hashes, DapSyncJournal journal)
{
    public async Task<IReadOnlyList<DapRecoveryAction>> InspectAsync(
        Guid targetId, string root, CancellationToken ct,
        IProgress<DapSyncProgress>? progress = null, int deviceId = 0)
    {
        await targets.ValidateAsync(targetId, root, ct);
        List<DapSyncEntry> entries;
        await using (var db = await contexts.CreateDbContextAsync(ct))
            entries = await (from e in db.DapSyncEntries.AsNoTracking()
                             join r in db.DapSyncRuns.AsNoTracking() on e.RunId equals r.Id
                             where r.TargetId == targetId && e.Phase != DapSyncEntryPhase.Completed && e.Phase != DapSyncEntryPhase.RestartRequired
                             select e).ToListAsync(ct);

        // Two interrupted entries whose paths map to the same key cannot both be resolved, so
        // every entry sharing that key becomes a Conflict.
        var duplicated = entries.GroupBy(x => DapTargetAccess.Key(x.RelativePath))
            .Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet();
        var actions = new List<DapRecoveryAction>();
        foreach (var entry in entries.OrderBy(x => x.Id))
        {
            DapRecoveryIntent? intent = DapRecoveryIntent.Capture(entry, targetId);
            // These "nothing observed" states stay in the action if an exception is thrown before
            // observation runs.
            DapObservedFileState destination = new(false, false, null);
            DapObservedFileState stage = destination;
            string? reason = null;
            DapRecoveryKind recovery;
            try
            {
                if (duplicated.Contains(DapTargetAccess.Key(entry.RelativePath)))
                    throw new InvalidOperationException("Multiple interrupted intents share this destination.");
                string target = Destination(root, intent);
                string? firstStage = StagePath(root, intent);
                destination = await ObserveAsync(target, ct, progress, deviceId);
                if (firstStage != null) stage = await ObserveAsync(firstStage, ct, progress, deviceId);
                // A staging file that exists while its creation was never confirmed cannot be
                // proven to belong to this run, so it is kept and reported rather than deleted.
                if (stage.Exists && !intent.StageCreationConfirmed)
                    throw new InvalidOperationException("Staging creation was never confirmed; preserve this uncertain file and resolve the conflict before retrying.");
                if (stage.IsDirectory) throw new InvalidOperationException("A directory occupies the recorded staging path.");
                // A destination matching Expected means the copy landed and only the checkpoint is
                // missing. A missing destination, or one still matching Previous, means the copy
                // never replaced anything, so restarting is possible. Any other content, or a
                // directory, is a Conflict.
                recovery = destination.IsDirectory ? DapRecoveryKind.Conflict
                    : destination.Fingerprint == intent.Expected ? DapRecoveryKind.FinishCheckpoint
                    : !destination.Exists || intent.Previous != null && destination.Fingerprint == intent.Previous ? DapRecoveryKind.RestartCopy
                    : DapRecoveryKind.Conflict;
                if (recovery == DapRecoveryKind.Conflict)
                    reason = "Interrupted destination differs from recorded intent; preserve it.";
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { recovery = DapRecoveryKind.Conflict; reason = ex.Message; }
            actions.Add(new DapRecoveryAction(entry.Id, destination, stage, recovery, reason, intent));
        }
        // The list is in ascending entry Id order.
        return Array.AsReadOnly([.. actions]);
    }

    /// <summary>
    /// Actions run in plan order. The first Conflict throws, and actions applied before it stay
    /// applied.
    /// </summary>
    public async Task ApplyAsync(DapSyncPlan plan, Guid runId,
        IProgress<DapSyncProgress>? progress, CancellationToken ct)
    {
        await targets.ValidateAsync(plan.Preview.TargetId, plan.RootPath, ct);
        var completedRecovery = 0;
        foreach (var action in plan.RecoveryActions)
        {
            ct.ThrowIfCancellationRequested();
            if (action.Action == DapRecoveryKind.Conflict)
                throw new InvalidOperationException(action.Reason ?? "Recovery conflict requires a fresh preview.");
            DapRecoveryIntent intent = action.Intent
                ?? throw new InvalidOperationException("Recovery intent is missing.");
            await using (var check = await contexts.CreateDbContextAsync(ct))
            {
                var entry = await check.DapSyncEntries.AsNoTracking()
                    .SingleAsync(x => x.Id == action.EntryId, ct);
                var run = await check.DapSyncRuns.AsNoTracking().SingleAsync(x => x.Id == entry.RunId, ct);
                // Capturing the intent again from the current row detects an entry edited between
                // preview and apply. The target id is also checked against the plan.
                if (DapRecoveryIntent.Capture(entry, run.TargetId) != intent || intent.TargetId != plan.Preview.TargetId)
                    throw new InvalidOperationException("Recorded recovery intent changed; create a fresh preview.");
                await targets.EnsureLibrarySafetyAsync(check, plan.RootPath, Destination(plan.RootPath, intent), ct);
            }

            string target = Destination(plan.RootPath, intent);
            string? stage = StagePath(plan.RootPath, intent);
            // The file state must equal what inspection recorded: existence, kind and fingerprint
            // for both the destination and the staging file.
            if ((await ObserveAsync(target, ct, progress, plan.Preview.DeviceId, runId)) != action.Final ||
                stage != null && await ObserveAsync(stage, ct, progress, plan.Preview.DeviceId, runId) != action.Stage)
                throw new InvalidOperationException("Recovery file evidence changed; create a fresh preview.");
            // The target is validated again just before the staging file is deleted.
            await targets.ValidateAsync(plan.Preview.TargetId, plan.RootPath, ct);
            // A staging file is removed for both FinishCheckpoint and RestartCopy. If the delete
            // fails, the entry gets an error message and the exception is rethrown.
            if (stage != null && action.Stage.Exists)
                try { files.File.Delete(stage); }
                catch (Exception ex)
                {
                    await RecordErrorAsync(action.EntryId, "Recovery staging cleanup failed: " + ex.Message);
                    throw;
                }
            if (action.Action == DapRecoveryKind.FinishCheckpoint)
            {
                // Runs with CancellationToken.None, so cancellation cannot interrupt the
                // checkpoint once the staging file is gone.
                await journal.CheckpointEntryAsync(action.EntryId, CancellationToken.None, plan.RootPath);
                // CompletedFiles is incremented here only when plan.Files has no file with the
                // same relative path.
                if (!plan.Files.Any(x => DapTargetAccess.PathComparer.Equals(x.RelativePath, intent.RelativePath)))
                {
                    await using var check = await contexts.CreateDbContextAsync();
                    (await check.DapSyncRuns.SingleAsync(x => x.Id == runId)).CompletedFiles++;
                    await check.SaveChangesAsync(CancellationToken.None);
                    completedRecovery++;
                }
            }
            else
            {
                await using var check = await contexts.CreateDbContextAsync(ct);
                var entry = await check.DapSyncEntries.SingleAsync(x => x.Id == action.EntryId, ct);
                // A restarted entry is marked RestartRequired, which InspectAsync skips, so it is not
                // offered for recovery again.
                entry.Phase = DapSyncEntryPhase.RestartRequired;
                entry.Error = "Approved retry restarts from the beginning.";
                await check.SaveChangesAsync(ct);
            }
            // The reported count includes only recovered entries that were counted above, measured
            // against plan.TotalFiles.
            progress?.Report(new DapSyncProgress(runId, plan.Preview.DeviceId,
                DapSyncPhase.Recovering, completedRecovery, plan.TotalFiles, 0, 0, intent.RelativePath));
        }
    }

    /// <summary>
    /// Checks for a directory first. A fingerprint is read only for an existing regular file,
    /// giving the states (exists, isDirectory, fingerprint).
    /// </summary>
    internal async Task<DapObservedFileState> ObserveAsync(string path, CancellationToken ct,
        IProgress<DapSyncProgress>? progress = null, int deviceId = 0, Guid runId = default)
    {
        if (files.Directory.Exists(path)) return new(true, true, null);
        if (!files.File.Exists(path)) return new(false, false, null);
        var fingerprint = await hashes.ReadAsync(path, ct,
            DapProgressReporter.ForFile(progress, deviceId, path, runId, DapSyncPhase.Verifying));
        return new(true, false, fingerprint);
    }

    private string Destination(string root, DapRecoveryIntent intent)
    {
        // GetRelativePath normalizes the path, so a recorded "a/../b.mp3" that resolves to "b.mp3"
        // fails the comparison and is rejected.
        string destination = targets.ValidateDestination(root, Path.Combine(root, intent.RelativePath));
        if (!DapTargetAccess.PathComparer.Equals(Path.GetRelativePath(root, destination), intent.RelativePath))
            throw new InvalidOperationException("Recorded destination is not a canonical relative path.");
        return destination;
    }

    private string? StagePath(string root, DapRecoveryIntent intent)
    {
        if (intent.StagingRelativePath == null) return null;
        string stage = targets.ValidateRecordedPath(root, intent.StagingRelativePath);
        // A valid name is this prefix, then an N-format Guid, then ".tmp". The slice drops the
        // prefix and the four characters of ".tmp", and the file must sit in the destination's
        // directory.
        string prefix = ".pelvazo-sync-" + intent.RunId.ToString("N") + "-";
        string fileName = Path.GetFileName(stage);
        if (!fileName.StartsWith(prefix, StringComparison.Ordinal) ||
            !fileName.EndsWith(".tmp", StringComparison.Ordinal) ||
            !Guid.TryParseExact(fileName[
                prefix.Length..^4], "N", out _) ||
            !DapTargetAccess.PathComparer.Equals(Path.GetDirectoryName(stage), Path.GetDirectoryName(Destination(root, intent))))
            throw new InvalidOperationException("Recorded staging path is not an owned publication stage.");
        return stage;
    }

    /// <summary>
    /// Uses no cancellation token, so the error is saved even while the caller's operation is being
    /// cancelled.
    /// </summary>
    private async Task RecordErrorAsync(Guid id, string reason)
    {
        await using var db = await contexts.CreateDbContextAsync();
        (await db.DapSyncEntries.SingleAsync(x => x.Id == id)).Error = reason;
        await db.SaveChangesAsync(CancellationToken.None);
    }
}
