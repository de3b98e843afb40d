/*
 * Publishes one planned file onto a device library. When the device copy already matches the
 * reviewed fingerprint, nothing is copied; otherwise the bytes go to a temporary file beside the
 * destination and are then moved over it. Each publication is journaled: an entry is opened before
 * any write, marked publishing before the database guards, and completed inside the same
 * transaction that rechecks device binding and ownership. The stage and destination stay open with
 * read-only sharing while those guards run. Failures append to the entry's error, and an
 * unpublished stage is deleted.
 */
using System.IO.Abstractions;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace PelvaZo.Services.DapSync;

internal sealed class DapFilePublisher(IDbContextFactory<PelvaZoDbContext> contexts, IFileSystem files,
    DapTargetAccess targets, DapFileFingerprinting hashes, DapSyncJournal journal)
{
    public async Task PublishAsync(Guid runId, DapSyncPlan plan, DapPlannedFile file,
        IProgress<DapSyncProgress>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await targets.ValidateAsync(plan.Preview.TargetId, plan.RootPath, ct);
        targets.ValidateDestination(plan.RootPath, file.DestinationPath);
        // A null stage means the device already holds the expected bytes, so the run only
        // re-verifies and completes the entry. Otherwise a unique temporary name in the
        // destination's own directory lets the final move stay inside one directory.
        string? stage = file.ObservedDestination.Fingerprint == file.ExpectedFingerprint ? null
            : Path.Combine(Path.GetDirectoryName(file.DestinationPath)!,
                $".pelvazo-sync-{runId:N}-{Guid.NewGuid():N}.tmp");
        Guid entryId =
            await journal.BeginEntryAsync(runId, file, stage is null ? null : Path.GetRelativePath(plan.RootPath, stage), ct);
        // published keeps cleanup from deleting a stage that has become the destination.
        // stageCreated keeps it from deleting a file this call never made, since CreateNew fails
        // on an existing name.
        bool published = false, stageCreated = false;
        try
        {
            if (stage is not null)
            {
                targets.ValidateRecordedPath(plan.RootPath, Path.GetRelativePath(plan.RootPath, stage));
                // Compares free space on the root's drive with the expected byte length; for
                // example, a 5,000,000-byte track needs at least 5,000,000 free bytes before
                // staging starts.
                if (files.DriveInfo.New(Path.GetPathRoot(plan.RootPath)!).AvailableFreeSpace < file.ExpectedFingerprint.Length)
                    throw new IOException("Insufficient device space for staging.");
                files.Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
                targets.ValidateDestination(plan.RootPath, file.DestinationPath);
                await using var output = files.FileStream.New(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                stageCreated = true;
                // Confirmed only after CreateNew succeeded, so the journal records a stage only
                // when there is a file to clean up.
                await journal.ConfirmStageCreationAsync(entryId, ct);
                if (file.Kind == DapSyncFileKind.Audio)
                {
                    await using var input = files.FileStream.New(file.SourcePath!, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
                        FileOptions.Asynchronous | FileOptions.SequentialScan);
                    var buffer = new byte[81920]; int read; long copied = 0;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), ct); copied += read;
                        // Reports once per buffer of up to 81,920 bytes against the expected
                        // length, with the completed-file count fixed at 0.
                        progress?.Report(new(runId, plan.Preview.DeviceId, DapSyncPhase.Copying, 0, plan.Files.Count, copied, file.ExpectedFingerprint.Length, file.RelativePath));
                        ct.ThrowIfCancellationRequested();
                    }
                }
                else
                    await output.WriteAsync(file.PlaylistBytes!, ct);
                // Flush(true) also flushes operating-system buffers, so the stage is written
                // through to the device before it is reopened and hashed.
                await output.FlushAsync(ct); output.Flush(true);
            }
            // The stage is reopened read-only and kept open until just before the move, as
            // evidence whose length and write time are compared again later.
            await using var stageEvidence = stage is null ? null : files.FileStream.New(stage, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
            DateTime stageWrite = stage is null ? DateTime.MinValue : files.File.GetLastWriteTimeUtc(stage);
            if (stageEvidence is not null && await DapFileFingerprinting.ReadAsync(stageEvidence, ct,
                DapProgressReporter.ForFile(progress, plan.Preview.DeviceId, file.RelativePath + " (staged copy)", runId)) != file.ExpectedFingerprint)
                throw new IOException("Staged bytes differ from the reviewed file.");
            // Re-hashing the source rejects a file edited after preview, even when the staged copy
            // matched.
            if (file.SourcePath is not null && await hashes.ReadAsync(file.SourcePath, ct,
                DapProgressReporter.ForFile(progress, plan.Preview.DeviceId, file.SourcePath, runId)) != file.ExpectedFingerprint)
                throw new InvalidOperationException("Source changed since preview.");
            if (file.Kind == DapSyncFileKind.Playlist)
                await VerifyReferencesAsync(plan, plan.Profiles.Single(x => x.ProfileId == file.ProfileId), ct, progress, runId);
            await targets.ValidateAsync(plan.Preview.TargetId, plan.RootPath, ct);
            targets.ValidateDestination(plan.RootPath, file.DestinationPath);
            await using var destinationEvidence = await OpenDestinationEvidenceAsync(file, ct,
                DapProgressReporter.ForFile(progress, plan.Preview.DeviceId, file.DestinationPath, runId));
            DateTime destinationWrite = destinationEvidence is null ? DateTime.MinValue : files.File.GetLastWriteTimeUtc(file.DestinationPath);
            ct.ThrowIfCancellationRequested();
            // Marked publishing only after every file-level check passed, and before the database
            // guards and the move.
            await journal.MarkPublishingAsync(entryId, ct);
            await using PelvaZoDbContext db = await contexts.CreateDbContextAsync(ct);
            // The transaction spans the binding, safety and ownership reads and the entry
            // completion, and it commits only after the move.
            await using IDbContextTransaction transaction = await db.Database.BeginTransactionAsync(ct);
            var device = await db.SyncDevices.AsNoTracking().SingleOrDefaultAsync(x => x.Id == plan.Preview.DeviceId, ct);
            // A missing device yields a null TargetId, which fails the comparison, so a deleted
            // device also aborts before RootPath is read.
            if (device?.TargetId != plan.Preview.TargetId || !DapTargetAccess.PathComparer.Equals(targets.NormalizeRoot(device.RootPath), plan.RootPath))
                throw new InvalidOperationException("Device binding changed since preview.");
            await targets.EnsureLibrarySafetyAsync(db, plan.RootPath, file.DestinationPath, ct);
            await targets.ValidateAsync(plan.Preview.TargetId, plan.RootPath, ct);
            targets.ValidateDestination(plan.RootPath, file.DestinationPath);
            var owned = await db.DapSyncOwnedFiles.AsNoTracking().SingleOrDefaultAsync(x => x.TargetId == plan.Preview.TargetId && x.PathKey == DapTargetAccess.Key(file.RelativePath), ct);
            var observedOwner = file.PreviousOwnership;
            // Ownership recorded at preview must still match in kind, hash and length, and a path
            // that was unowned at preview must still be unowned.
            if (observedOwner is not null && (owned is null || owned.Kind != observedOwner.Kind || owned.Sha256 != observedOwner.Fingerprint.Sha256 || owned.ByteLength != observedOwner.Fingerprint.Length))
                throw new InvalidOperationException("Ownership changed since preview.");
            if (file.PreviousOwnership is null && owned is not null)
                throw new InvalidOperationException("Ownership changed since preview.");
            ct.ThrowIfCancellationRequested();
            if (destinationEvidence is not null)
                CheckHeldEvidence(file.DestinationPath, destinationEvidence, file.ObservedDestination.Fingerprint, destinationWrite);
            if (stageEvidence is not null)
                CheckHeldEvidence(stage!, stageEvidence, file.ExpectedFingerprint, stageWrite);
            if (stage is not null)
            {
                // The handles are released right before the move, because open read handles can
                // block replacing or moving a file on platforms that enforce sharing.
                if (destinationEvidence is not null) await destinationEvidence.DisposeAsync();
                if (stageEvidence is not null) await stageEvidence.DisposeAsync();
                // Overwrite is requested only when a destination existed at preview, so a file
                // that appeared since then makes the move fail instead of being replaced.
                files.File.Move(stage, file.DestinationPath, file.ObservedDestination.Exists);
                published = true;
            }
            // After the move, no token is passed, so cancellation cannot leave a published file
            // without its completed entry and commit.
            await journal.CompleteEntryAsync(entryId, db, CancellationToken.None);
            await transaction.CommitAsync(CancellationToken.None);
        }
        catch (Exception error)
        {
            // The error is saved through a fresh context with no token, so it is recorded even
            // when the failure was a cancellation; an uncommitted transaction rolls back when it
            // is disposed.
            await RecordErrorAsync(entryId, error.Message);
            throw;
        }
        finally
        {
            if (stageCreated && stage is not null && !published)
            {
                try
                {
                    // The stage path is validated again before deletion, and a cleanup failure is
                    // appended to the entry rather than replacing the original exception.
                    targets.ValidateRecordedPath(plan.RootPath, Path.GetRelativePath(plan.RootPath, stage));
                    files.File.Delete(stage);
                }
                catch (Exception cleanupError)
                {
                    await RecordErrorAsync(entryId, "Staging cleanup failed: " + cleanupError.Message);
                }
            }
        }
    }

    /// <summary>
    /// Each distinct reference is checked once. SingleOrDefault throws if two audio entries share
    /// the path, and a missing file skips hashing.
    /// </summary>
    internal async Task VerifyReferencesAsync(DapSyncPlan plan, DapPlannedProfile profile, CancellationToken ct,
        IProgress<DapSyncProgress>? progress = null, Guid runId = default)
    {
        foreach (string reference in profile.OrderedFileReferences.Distinct(DapTargetAccess.PathComparer))
        {
            DapPlannedFile referenced = plan.Files.SingleOrDefault(x => x.Kind == DapSyncFileKind.Audio && DapTargetAccess.PathComparer.Equals(x.RelativePath, reference))
                ?? throw new InvalidOperationException("Playlist reference is absent from the reviewed plan.");
            targets.ValidateDestination(plan.RootPath, referenced.DestinationPath);
            if (!files.File.Exists(referenced.DestinationPath) || await hashes.ReadAsync(referenced.DestinationPath, ct,
                DapProgressReporter.ForFile(progress, plan.Preview.DeviceId, referenced.DestinationPath, runId)) != referenced.ExpectedFingerprint)
                throw new InvalidOperationException("Referenced audio is missing or changed: " + reference);
        }
    }

    /// <summary>
    /// Returns null when no destination existed at preview and none exists now; otherwise it
    /// returns the already-hashed stream, still open, for CheckHeldEvidence.
    /// </summary>
    private async Task<FileSystemStream?> OpenDestinationEvidenceAsync(DapPlannedFile file, CancellationToken ct, Action<long, long>? progress)
    {
        if (files.Directory.Exists(file.DestinationPath))
            throw new InvalidOperationException("Destination became a directory.");
        bool exists = files.File.Exists(file.DestinationPath);
        if (exists != file.ObservedDestination.Exists)
            throw new InvalidOperationException("Destination changed since preview.");
        if (!exists) return null;
        FileSystemStream stream = files.FileStream.New(file.DestinationPath, FileMode.Open,
            FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The stream is disposed on any failure here, so only a returned stream is left for the
        // caller to dispose.
        try
        {
            if (await DapFileFingerprinting.ReadAsync(stream, ct, progress) != file.ObservedDestination.Fingerprint)
                throw new InvalidOperationException("Destination bytes changed since preview.");
            // Any unowned differing destination blocks publication before the
            // target guard can delete/move anything.
            if (file.ObservedDestination.Fingerprint != file.ExpectedFingerprint && file.PreviousOwnership is null)
                throw new InvalidOperationException("Unowned destination cannot be replaced.");
            return stream;
        }
        catch { await stream.DisposeAsync(); throw; }
    }

    /// <summary>
    /// Re-checks files hashed earlier without rereading them: the path must still be a file, the
    /// held stream's length must equal the expected length, and the UTC write time must equal the
    /// value captured earlier.
    /// </summary>
    private void CheckHeldEvidence(string path, Stream evidence, DapFileFingerprint expected, DateTime lastWrite)
    {
        if (!files.File.Exists(path) || files.Directory.Exists(path) || evidence.Length != expected.Length || files.File.GetLastWriteTimeUtc(path) != lastWrite)
            throw new InvalidOperationException("Verified file changed during publication guards: " + path);
    }

    /// <summary>
    /// Failures accumulate; for example, error A followed by cleanup failure B becomes "A; Staging
    /// cleanup failed: B".
    /// </summary>
    private async Task RecordErrorAsync(Guid entryId, string reason)
    {
        await using PelvaZoDbContext db = await contexts.CreateDbContextAsync();
        DapSyncEntry entry = await db.DapSyncEntries.SingleAsync(x => x.Id == entryId);
        entry.Error = string.IsNullOrEmpty(entry.Error) ? reason : entry.Error + "; " + reason;
        await db.SaveChangesAsync(CancellationToken.None);
    }
}
