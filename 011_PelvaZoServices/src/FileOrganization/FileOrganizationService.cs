using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.LibraryScanning;

namespace PelvaZo.Services.FileOrganization;

/// <summary>
/// Moves library files to the paths a template gives (under a base folder) and points their tracks
/// at the new paths. Each run is a session whose log rows are journalled before a file is touched:
/// a file goes to a temporary name beside its target and is then renamed into place, and a file it
/// replaces (conflict mode "overwrite") is first moved to a backup under the app's data folder. A
/// session a crash left running is finished or rolled back file by file by RecoverSessionAsync;
/// UndoOrganizationAsync moves the files back and restores the backups until the session's
/// recovery data is discarded.
/// </summary>
public sealed class FileOrganizationService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IFileOrganizationTemplateEngine templates,
    FileHashService hashes,
    AppStorageProfile storage,
    ILogger<FileOrganizationService> logger) : IFileOrganizationService
{
    // Preview conflicts.
    private const string NoConflict = "None";
    private const string TargetExists = "Exists";
    private const string DuplicateTarget = "Duplicate";
    private const string InPlace = "In place";
    private const string SourceMissing = "Missing";

    // Session states; "Completed" is also what sessions from before recovery data had.
    private const string Running = "Running";
    private const string Completed = "Completed";
    private const string Cancelled = "Cancelled";
    private const string Recovered = "Recovered";
    private const string Undone = "Undone";

    // Log phases: journalled, then moved, skipped or failed; reverted by undo.
    private const string Planned = "Planned";
    private const string Moved = "Moved";
    private const string Skipped = "Skipped";
    private const string Failed = "Failed";
    private const string Reverted = "Reverted";

    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Sessions this process is running; any other session left "Running" was interrupted.</summary>
    private readonly HashSet<int> _running = [];

    public async Task<List<FileOrganizationPreview>> PreviewOrganizationAsync(
        IEnumerable<int> trackIds, string template, string baseFolderPath, CancellationToken ct = default)
    {
        if (!templates.ValidateTemplate(template, out var error)) throw new ArgumentException(error, nameof(template));
        var ids = trackIds.Distinct().ToList();
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        var tracks = await db.Tracks.AsNoTracking().Where(t => ids.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);
        var claimed = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var previews = new List<FileOrganizationPreview>();
        foreach (var id in ids)
        {
            if (!tracks.TryGetValue(id, out var track)) continue;
            var target = Path.GetFullPath(Path.Combine(baseFolderPath, templates.RenderPath(track, template)));
            var taken = !claimed.Add(target);
            var conflict = !File.Exists(track.FilePath) ? SourceMissing
                : string.Equals(target, track.FilePath, PathComparison) ? InPlace
                : taken ? DuplicateTarget
                : File.Exists(target) ? TargetExists
                : NoConflict;
            previews.Add(new FileOrganizationPreview(id, track.FilePath, target, conflict));
        }
        return previews;
    }

    public async Task<FileOrganizationSession> ExecuteOrganizationAsync(
        IEnumerable<int> trackIds, string template, string baseFolderPath, string conflictMode,
        IProgress<FileOrganizationProgress>? progress = null, CancellationToken ct = default,
        IReadOnlyCollection<FileOrganizationPreview>? expectedPreview = null)
    {
        if (!FileOrganizationHandling.SupportedConflictModes.Contains(conflictMode))
            throw new ArgumentException("Unknown conflict mode " + conflictMode + ".", nameof(conflictMode));
        var plan = await PreviewOrganizationAsync(trackIds, template, baseFolderPath, ct);
        // The run moves only what the user saw: a file or tag that changed since makes another plan.
        if (expectedPreview is not null && (plan.Count != expectedPreview.Count || plan.Except(expectedPreview).Any()))
            throw new InvalidOperationException("The files or their tags changed since the preview; generate a new preview.");

        await using var db = await contextFactory.CreateDbContextAsync(ct);
        var folders = await db.LibraryFolders.AsNoTracking().ToListAsync(ct);
        var session = new FileOrganizationSession
        {
            BaseFolderPath = baseFolderPath, Template = template, ConflictMode = conflictMode,
            ExecutedAt = DateTime.UtcNow, State = Running, TotalFiles = plan.Count,
        };
        db.FileOrganizationSessions.Add(session);
        await db.SaveChangesAsync(ct);
        lock (_running) _running.Add(session.Id);
        var claimed = plan.Select(p => p.ProposedPath).ToHashSet(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        try
        {
            foreach (var item in plan)
            {
                if (ct.IsCancellationRequested)
                {
                    session.State = Cancelled;
                    break;
                }
                progress?.Report(new FileOrganizationProgress(session.Logs.Count + 1, plan.Count, item.CurrentPath));
                var log = new FileOrganizationLog { TrackId = item.TrackId, OriginalPath = item.CurrentPath, NewPath = item.ProposedPath };
                session.Logs.Add(log);
                try
                {
                    await MoveAsync(db, session, log, item.Conflict, claimed, folders, ct);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    logger.LogWarning(ex, "Could not move {Path}", log.OriginalPath);
                    RollBack(log, ex.Message);
                    await db.SaveChangesAsync(CancellationToken.None);
                }
            }
            if (session.State == Running) session.State = Completed;
        }
        finally
        {
            Count(session);
            await db.SaveChangesAsync(CancellationToken.None);
            lock (_running) _running.Remove(session.Id);
        }
        ct.ThrowIfCancellationRequested();
        return session;
    }

    public async Task<bool> UndoOrganizationAsync(
        int sessionId, IProgress<FileOrganizationProgress>? progress = null, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        var session = await LoadAsync(db, sessionId, ct);
        if (session is null) return false;
        if (session.RecoveryDataDiscarded)
            throw new InvalidOperationException("The recovery data of this session was discarded, so it cannot be undone.");
        if (session.State == Running)
            throw new InvalidOperationException("The session did not finish; recover it before undoing it.");

        var folders = await db.LibraryFolders.AsNoTracking().ToListAsync(ct);
        var pending = session.Logs.Where(l => l.WasMoved && l.RevertedAt is null).OrderByDescending(l => l.Id).ToList();
        var reverted = 0;
        foreach (var log in pending)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new FileOrganizationProgress(reverted + 1, pending.Count, log.NewPath));
            try
            {
                if (!File.Exists(log.NewPath))
                    throw new IOException("The file is no longer where it was moved to.");
                if (File.Exists(log.OriginalPath))
                    throw new IOException("Another file now stands at the original path.");
                Directory.CreateDirectory(Path.GetDirectoryName(log.OriginalPath)!);
                File.Move(log.NewPath, log.OriginalPath);
                if (log.BackupPath is not null && File.Exists(log.BackupPath))
                    File.Move(log.BackupPath, log.NewPath);
                log.BackupPath = null;
                log.BackupBytes = 0;
                var track = await db.Tracks.FirstOrDefaultAsync(t => t.Id == log.TrackId, ct);
                if (track is not null && string.Equals(track.FilePath, log.NewPath, PathComparison))
                    SetPath(track, log.OriginalPath, folders);
                log.Phase = Reverted;
                log.RevertedAt = DateTime.UtcNow;
                log.Error = null;
                reverted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Error = "Undo: " + ex.Message;
            }
            Count(session);
            await db.SaveChangesAsync(CancellationToken.None);
        }
        if (reverted < pending.Count) return false;
        session.State = Undone;
        session.UndoneAt = DateTime.UtcNow;
        await db.SaveChangesAsync(CancellationToken.None);
        return true;
    }

    public async Task<FileOrganizationSession?> GetSessionDetailsAsync(int sessionId, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        return await db.FileOrganizationSessions.AsNoTracking().Include(s => s.Logs).FirstOrDefaultAsync(s => s.Id == sessionId, ct);
    }

    /// <summary>
    /// Finishes what an interrupted session left: a file whose content stands at its target (or
    /// complete at its temporary name) is taken as moved; any other is left at its original path,
    /// with the file it was to replace restored from its backup. Other sessions come back as they are.
    /// </summary>
    public async Task<FileOrganizationSession> RecoverSessionAsync(int sessionId, CancellationToken ct = default)
    {
        lock (_running)
        {
            if (_running.Contains(sessionId)) throw new InvalidOperationException("The session is still running.");
        }
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        var session = await LoadAsync(db, sessionId, ct)
            ?? throw new InvalidOperationException($"File organization session {sessionId} does not exist.");
        if (session.State != Running) return session;

        var folders = await db.LibraryFolders.AsNoTracking().ToListAsync(ct);
        foreach (var log in session.Logs.Where(l => l.Phase == Planned))
        {
            try
            {
                if (await HoldsAsync(log.NewPath, log.SourceHash, ct)
                    || (!File.Exists(log.OriginalPath) && await HoldsAsync(log.TemporaryPath, log.SourceHash, ct) && Publish(log)))
                {
                    if (File.Exists(log.OriginalPath)) File.Delete(log.OriginalPath);
                    await CompleteAsync(db, log, folders, ct);
                }
                else if (File.Exists(log.OriginalPath))
                {
                    RollBack(log, "The run was interrupted before this file moved; it was left in place.");
                }
                else
                {
                    log.Phase = Failed;
                    log.Error = "The run was interrupted and the file is at neither its old nor its new path.";
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Error = "Recovery: " + ex.Message;
                continue;
            }
            await db.SaveChangesAsync(CancellationToken.None);
        }
        if (session.Logs.All(l => l.Phase != Planned)) session.State = Recovered;
        Count(session);
        await db.SaveChangesAsync(CancellationToken.None);
        return session;
    }

    /// <summary>
    /// Deletes the session's backups and turns its undo off. Each backup is marked pending first, so
    /// a discard cut short is finished by the next one.
    /// </summary>
    public async Task DiscardRecoveryDataAsync(int sessionId, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        var session = await LoadAsync(db, sessionId, ct);
        if (session is null) return;
        if (session.State == Running)
            throw new InvalidOperationException("The session did not finish; recover it before discarding its recovery data.");
        var backups = session.Logs.Where(l => l.BackupPath is not null).ToList();
        foreach (var log in backups) log.BackupDiscardPending = true;
        session.RecoveryDataDiscarded = true;
        await db.SaveChangesAsync(ct);
        foreach (var log in backups)
        {
            if (File.Exists(log.BackupPath)) File.Delete(log.BackupPath!);
            log.BackupPath = null;
            log.BackupBytes = 0;
            log.BackupDiscardPending = false;
            Count(session);
            await db.SaveChangesAsync(CancellationToken.None);
        }
        var folder = BackupFolder(sessionId);
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }

    public async Task<List<FileOrganizationSession>> GetOrganizationHistoryAsync(CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        return await db.FileOrganizationSessions.AsNoTracking().Include(s => s.Logs).OrderByDescending(s => s.Id).ToListAsync(ct);
    }

    /// <summary>
    /// One file: the conflict rule decides whether and where it goes; the journal row is saved, the
    /// replaced file (if any) goes to its backup, the file moves by way of its temporary name, and
    /// the track takes the new path.
    /// </summary>
    private async Task MoveAsync(
        PelvaZoDbContext db, FileOrganizationSession session, FileOrganizationLog log, string conflict,
        HashSet<string> claimed, List<LibraryFolder> folders, CancellationToken ct)
    {
        var skip = conflict switch
        {
            SourceMissing => "The file is missing.",
            InPlace => "The file is already in place.",
            DuplicateTarget when session.ConflictMode != "rename" => "Another track of this run has the same target.",
            TargetExists when session.ConflictMode == "skip" => "A file already exists at the target.",
            _ => null,
        };
        if (skip is not null)
        {
            if (conflict == SourceMissing) (log.Phase, log.Error) = (Failed, skip);
            else (log.Phase, log.SkipReason) = (Skipped, skip);
            await db.SaveChangesAsync(CancellationToken.None);
            return;
        }
        if (conflict is TargetExists or DuplicateTarget && session.ConflictMode == "rename")
        {
            log.NewPath = FreeName(log.NewPath, claimed);
            claimed.Add(log.NewPath);
        }
        else if (conflict == TargetExists)
        {
            log.BackupPath = Path.Combine(BackupFolder(session.Id), $"{session.Logs.Count}-{Path.GetFileName(log.NewPath)}");
            log.BackupHash = await hashes.ComputeHashAsync(log.NewPath, ct);
            log.BackupBytes = new FileInfo(log.NewPath).Length;
        }
        log.SourceHash = await hashes.ComputeHashAsync(log.OriginalPath, ct);
        log.TemporaryPath = log.NewPath + ".pelvazo-part";
        log.Phase = Planned;
        await db.SaveChangesAsync(ct);

        Directory.CreateDirectory(Path.GetDirectoryName(log.NewPath)!);
        if (log.BackupPath is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(log.BackupPath)!);
            File.Move(log.NewPath, log.BackupPath);
        }
        File.Move(log.OriginalPath, log.TemporaryPath);
        Publish(log);
        await CompleteAsync(db, log, folders, CancellationToken.None);
    }

    /// <summary>Renames the temporary file to the target; true so it can stand in a condition.</summary>
    private static bool Publish(FileOrganizationLog log)
    {
        File.Move(log.TemporaryPath!, log.NewPath);
        return true;
    }

    private static async Task CompleteAsync(PelvaZoDbContext db, FileOrganizationLog log, List<LibraryFolder> folders, CancellationToken ct)
    {
        if (await db.Tracks.FirstOrDefaultAsync(t => t.Id == log.TrackId, ct) is { } track) SetPath(track, log.NewPath, folders);
        log.Phase = Moved;
        log.WasMoved = true;
        log.TemporaryPath = null;
        log.Error = null;
        await db.SaveChangesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Leaves the file where it was: a half-made temporary copy is deleted (a whole one, whose
    /// original is gone, goes back) and a replaced file comes back from its backup.
    /// </summary>
    private static void RollBack(FileOrganizationLog log, string error)
    {
        if (log.TemporaryPath is not null && File.Exists(log.TemporaryPath))
        {
            if (File.Exists(log.OriginalPath)) File.Delete(log.TemporaryPath);
            else File.Move(log.TemporaryPath, log.OriginalPath);
        }
        if (log.BackupPath is not null && File.Exists(log.BackupPath) && !File.Exists(log.NewPath))
            File.Move(log.BackupPath, log.NewPath);
        if (log.BackupPath is not null && !File.Exists(log.BackupPath)) (log.BackupPath, log.BackupBytes) = (null, 0);
        log.Phase = Failed;
        log.TemporaryPath = null;
        log.Error = error;
    }

    /// <summary>
    /// The track takes the new path, and the library folder that holds it when that is another
    /// one, so a scan of either folder finds it where it is.
    /// </summary>
    private static void SetPath(Track track, string path, List<LibraryFolder> folders)
    {
        track.FilePath = path;
        track.UpdatedAt = DateTime.UtcNow;
        var folder = folders.Where(f => path.StartsWith(Path.TrimEndingDirectorySeparator(f.FolderPath) + Path.DirectorySeparatorChar, PathComparison))
            .MaxBy(f => f.FolderPath.Length);
        if (folder is not null) track.LibraryFolderId = folder.Id;
    }

    /// <summary>"name (2).ext", "name (3).ext", … : the first that no file and no other track of the run takes.</summary>
    private static string FreeName(string path, HashSet<string> claimed)
    {
        var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
        var ext = Path.GetExtension(path);
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} ({n}){ext}";
            if (!File.Exists(candidate) && !claimed.Contains(candidate)) return candidate;
        }
    }

    private string BackupFolder(int sessionId) => Path.Combine(storage.AppDataPath, "organization-backups", sessionId.ToString());

    private async Task<bool> HoldsAsync(string? path, string? hash, CancellationToken ct) =>
        path is not null && hash is not null && File.Exists(path) && await hashes.ComputeHashAsync(path, ct) == hash;

    private static void Count(FileOrganizationSession session)
    {
        session.MovedFiles = session.Logs.Count(l => l.WasMoved);
        session.SkippedFiles = session.Logs.Count(l => l.Phase == Skipped);
        session.FailedFiles = session.Logs.Count(l => l.Phase == Failed);
        session.RetainedBackupBytes = session.Logs.Where(l => l.BackupPath is not null).Sum(l => l.BackupBytes);
    }

    private static Task<FileOrganizationSession?> LoadAsync(PelvaZoDbContext db, int sessionId, CancellationToken ct) =>
        db.FileOrganizationSessions.Include(s => s.Logs).FirstOrDefaultAsync(s => s.Id == sessionId, ct);
}
