/*
 * Guards every filesystem step a sync takes against one device folder. BindAsync holds the lock
 * file exclusively, creates the JSON marker holding a target id or reads the existing one, and
 * records the binding in the database inside a transaction. Later runs call ValidateAsync or
 * AcquireLeaseAsync, which check the marker id, the lock file and the database before a sync
 * proceeds. Each public path entry normalises the root, refuses any existing path component that
 * is a reparse point, and confines destination and recorded paths to the root, away from reserved
 * control and device names.
 */
using System.IO.Abstractions;
using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.DapSync;

/// <summary>
/// Filesystem safety boundary for a single synchronisation target: root confirmation,
/// canonical path containment, reserved paths, and an exclusive lease. No path may cross
/// the configured root through an alias or reserved name.
/// </summary>
public sealed class DapTargetAccess(IDbContextFactory<PelvaZoDbContext> contexts,
    IFileSystem files, IRemoteModeGate? mode = null,
    Microsoft.Extensions.Logging.ILogger<DapTargetAccess>? logger = null)
{
    /// <summary>
    /// Marker at the root whose JSON holds Version and TargetId, tying the folder to one persistent
    /// target.
    /// </summary>
    public const string MarkerName = ".pelvazo-sync-target.json";
    /// <summary>
    /// Lock file opened with FileShare.None as the exclusive lease; ValidateAsync requires it to
    /// exist.
    /// </summary>
    public const string LeaseName = ".pelvazo-sync.lock";

    /// <summary>
    /// Path comparison follows the host: case-insensitive on Windows, ordinal elsewhere.
    /// </summary>
    public static StringComparer PathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>Canonical form of a root-relative path for plan comparison and storage.</summary>
    public static string Key(string relative) =>
        OperatingSystem.IsWindows() ? relative.ToUpperInvariant() : relative;

    /// <summary>
    /// With no gate injected this check passes.
    /// </summary>
    private void EnsureLocal()
    {
        // A served library's paths are remote files; they cannot be written to from here.
        if (mode?.IsRemote == true)
            throw new InvalidOperationException("DAP sync requires the local library.");
    }

    /// <summary>Fully-qualified root that exists and contains no links.</summary>
    public string NormalizeRoot(string? root)
    {
        // Relative roots are refused before GetFullPath, so the process's current directory never
        // decides the device folder.
        if (string.IsNullOrWhiteSpace(root) || !files.Path.IsPathFullyQualified(root))
            throw new InvalidOperationException("Choose an absolute device folder.");
        var fullPath = files.Path.GetFullPath(root);
        if (!files.Directory.Exists(fullPath))
            throw new DirectoryNotFoundException("The device folder is unavailable: " + fullPath);
        // The walk covers the root and every ancestor, so a link anywhere above the device folder
        // is refused too.
        EnsureNoLinks(fullPath);
        // Trailing separators are removed so that "/media/dap/" and "/media/dap" both yield
        // "/media/dap" and compare equal.
        return files.Path.TrimEndingDirectorySeparator(fullPath);
    }

    /// <exception cref="InvalidOperationException">Any component of the path is a link.</exception>
    private void EnsureNoLinks(string path)
    {
        var current = path;
        // GetDirectoryName returns null or empty at the top of the path, which ends the walk.
        while (!string.IsNullOrEmpty(current))
        {
            // Components that do not exist yet are skipped, so a path about to be created still
            // passes. Only existing entries are tested for the reparse-point attribute.
            if ((files.Directory.Exists(current) || files.File.Exists(current)) &&
                (files.File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Sync through linked paths is not supported: " + current);
            current = files.Path.GetDirectoryName(current);
        }
    }

    /// <summary>Whether the path equals the root or lies beneath it.</summary>
    public static bool ContainsPath(string root, string path)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(root);
        // A separator is appended so that siblings sharing a prefix do not match. For root
        // /media/dap the prefix is /media/dap/, so /media/dap2/a fails while /media/dap/a passes.
        var prefix = Path.EndsInDirectorySeparator(trimmed) ? trimmed : trimmed + Path.DirectorySeparatorChar;
        // The root itself counts as contained. Callers that need a path strictly below it reject
        // equality separately.
        return PathComparer.Equals(Path.TrimEndingDirectorySeparator(root), Path.TrimEndingDirectorySeparator(path))
            || path.StartsWith(prefix, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the full path of a device file to write, after confining it strictly beneath the
    /// normalised root.
    /// </summary>
    public string ValidateDestination(string? root, string destination)
    {
        root = NormalizeRoot(root);
        if (destination.Contains('\r') || destination.Contains('\n'))
            throw new InvalidOperationException("Playlist paths cannot contain line breaks.");
        var fullPath = files.Path.GetFullPath(destination);
        // The root itself is not a valid destination; only paths below it are.
        if (!ContainsPath(root, fullPath) || PathComparer.Equals(root, fullPath))
            throw new InvalidOperationException("Destination escapes the device folder.");
        var relative = files.Path.GetRelativePath(root, fullPath);
        // Any segment starting with the control prefix, in any letter case, is refused. This keeps
        // the marker, the lock and the staging files out of reach of ordinary writes.
        if (relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
            .Any(x => x.StartsWith(".pelvazo-sync", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Destination uses a reserved sync control name.");
        foreach (var part in relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            // The device name is the text before the first dot, with trailing spaces dropped. So
            // "con .mp3" reduces to CON and "Nul.txt" reduces to NUL.
            var device = part.Split('.', 2)[0].TrimEnd(' ').ToUpperInvariant();
            // COM and LPT names match only with exactly one trailing character from 1 to 9 or the
            // superscript digits. So COM1 is refused, while COM0 and COM10 pass.
            if (device is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
                device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) &&
                "123456789¹²³".Contains(device[3]))
                throw new InvalidOperationException("Destination uses a reserved device filename.");
        }
        EnsureNoLinks(fullPath);
        var parent = files.Path.GetDirectoryName(fullPath);
        // The walk covers parents below the root only. A regular file standing where a directory
        // is needed is refused.
        while (!string.IsNullOrEmpty(parent) && !PathComparer.Equals(parent, root))
        {
            if (files.File.Exists(parent) && !files.Directory.Exists(parent))
                throw new InvalidOperationException(
                    "An existing file occupies a required device directory: " + parent);
            parent = files.Path.GetDirectoryName(parent);
        }
        return fullPath;
    }

    /// <summary>
    /// Rebuilds a full path from a root-relative path stored earlier, refusing empty, rooted or
    /// escaping values.
    /// </summary>
    public string ValidateRecordedPath(string? root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || files.Path.IsPathRooted(relative))
            throw new InvalidOperationException("Invalid recorded device path.");
        root = NormalizeRoot(root);
        // GetFullPath collapses ".." segments, so "a/../../x" resolves above the root and fails
        // the containment test below.
        var fullPath = files.Path.GetFullPath(files.Path.Combine(root, relative));
        if (!ContainsPath(root!, fullPath) || PathComparer.Equals(root!, fullPath))
            throw new InvalidOperationException("Recorded path escapes the device.");
        EnsureNoLinks(fullPath);
        return fullPath;
    }

    /// <summary>
    /// Follows links until none remain, giving the physical location of a library path so that
    /// overlaps cannot hide behind an alias.
    /// </summary>
    private string ResolveLibraryPath(string path)
    {
        var fullPath = files.Path.GetFullPath(path);
        var seen = new HashSet<string>(PathComparer);
        // The loop allows at most 32 resolution rounds. A path seen twice is a cycle and is
        // refused rather than looped on.
        for (var hop = 0; hop < 32; hop++)
        {
            if (!seen.Add(fullPath)) throw new InvalidOperationException("Cyclic library path alias; physical identity cannot be verified.");
            string? resolved = null;
            var current = fullPath;
            // The scan runs from the full path upward and stops at the nearest link, which is then
            // resolved to its final target.
            while (!string.IsNullOrEmpty(current))
            {
                var directory = files.Directory.Exists(current);
                if ((directory || files.File.Exists(current)) && (files.File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    var target = directory ? files.Directory.ResolveLinkTarget(current, true) : files.File.ResolveLinkTarget(current, true);
                    if (target == null) throw new InvalidOperationException("Cannot verify a linked library path: " + current);
                    // The part below the link is reattached to the target. Path /lib/a/b with link
                    // /lib pointing to /data gives /data/a/b. When the link is the path itself,
                    // the suffix is "." and the target is used alone.
                    var suffix = files.Path.GetRelativePath(current, fullPath);
                    resolved = suffix == "." ? target.FullName : files.Path.Combine(target.FullName, suffix);
                    break;
                }
                current = files.Path.GetDirectoryName(current);
            }
            // When no component is a link, the path is physical and is returned.
            if (resolved == null) return fullPath;
            fullPath = files.Path.GetFullPath(resolved);
        }
        throw new InvalidOperationException("Library path alias is too deep to verify safely.");
    }

    public async Task EnsureLibrarySafetyAsync(PelvaZoDbContext db, string root, string? destination, CancellationToken ct)
    {
        var libraryPaths = await db.LibraryFolders.AsNoTracking().Select(x => x.FolderPath).ToListAsync(ct);
        foreach (var path in libraryPaths)
        {
            var library = ResolveLibraryPath(path);
            // The check runs both ways: a device folder inside a library folder and a library
            // folder inside the device folder are both refused.
            if (ContainsPath(root, library) || ContainsPath(library, root))
                throw new InvalidOperationException("Device folder overlaps a library folder.");
        }
        if (destination != null)
        {
            // This loads every track path and resolves each one, so the cost grows with library
            // size.
            var sources = await db.Tracks.AsNoTracking().Select(x => x.FilePath).ToListAsync(ct);
            if (sources.Any(x => PathComparer.Equals(ResolveLibraryPath(x), destination)))
                throw new InvalidOperationException("Device destination belongs to the source library.");
        }
    }

    /// <summary>
    /// Accepts only version 1 with a target id present.
    /// </summary>
    private async Task<Marker> ReadMarkerAsync(string root, CancellationToken ct)
    {
        try
        {
            var text = await files.File.ReadAllTextAsync(files.Path.Combine(root, MarkerName), ct);
            var marker = JsonSerializer.Deserialize<Marker>(text);
            if (marker == null || marker.Version != 1 || marker.TargetId == Guid.Empty)
                throw new InvalidOperationException("Unsupported or malformed device marker.");
            return marker;
        }
        catch (JsonException ex)
        {
            // JSON errors are rewrapped so that callers see one exception type for any bad marker.
            throw new InvalidOperationException("Malformed device marker; it was not changed.", ex);
        }
    }

    /// <summary>Explicit binding of a confirmed path to a marker-backed persistent target.</summary>
    public async Task<DapTargetBinding> BindAsync(int deviceId, string? confirmedRootPath, CancellationToken ct)
    {
        EnsureLocal();
        var root = NormalizeRoot(confirmedRootPath);
        await using var db = await contexts.CreateDbContextAsync(ct);
        var device = await db.SyncDevices.SingleAsync(x => x.Id == deviceId, ct);
        // The confirmed folder must equal the saved device root once both are normalised.
        if (!PathComparer.Equals(root, NormalizeRoot(device.RootPath)))
            throw new InvalidOperationException("Saved device folder changed; confirm it again.");
        await EnsureLibrarySafetyAsync(db, root, null, ct);
        EnsureNoLinks(files.Path.Combine(root, LeaseName));
        // The lease stays open with FileShare.None until the method returns, so another open of
        // the lock file fails meanwhile.
        await using var lease = files.FileStream.New(
            files.Path.Combine(root, LeaseName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var path = files.Path.Combine(root, MarkerName);
        EnsureNoLinks(path);
        Marker marker;
        // An existing marker is reused so the folder keeps its target id across rebinds. Only a
        // folder without a marker gets a new id.
        if (files.File.Exists(path))
        {
            marker = await ReadMarkerAsync(root, ct);
        }
        else
        {
            marker = new Marker(1, Guid.NewGuid());
            // The marker is written to a uniquely named temp file and then moved into place, so
            // the marker path never holds a partly written file.
            var tmp = files.Path.Combine(root, ".pelvazo-sync-marker-" + Guid.NewGuid().ToString("N") + ".tmp");
            var ownsTmp = false;
            try
            {
                await using (var stream = files.FileStream.New(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // This flag is set only after CreateNew succeeds, so cleanup never deletes a
                    // file this call did not create.
                    ownsTmp = true;
                    await JsonSerializer.SerializeAsync(stream, marker, cancellationToken: ct);
                    await stream.FlushAsync(ct);
                }
                ct.ThrowIfCancellationRequested();
                // With overwrite set to false, the move fails if a marker appeared meanwhile,
                // instead of replacing it.
                files.File.Move(tmp, path, overwrite: false);
                // Clearing tmp after the move keeps the finally block from deleting the installed
                // marker.
                tmp = null!;
            }
            finally
            {
                if (ownsTmp && tmp != null)
                    try { files.File.Delete(tmp); }
                    catch (Exception ex) { logger?.LogWarning(ex, "Could not remove owned marker staging file {Path}", tmp); }
            }
        }

        // The device row and library safety are rechecked inside the transaction, because they may
        // have changed while the marker was prepared.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        await db.Entry(device).ReloadAsync(ct);
        if (!PathComparer.Equals(root, NormalizeRoot(device.RootPath)))
            throw new InvalidOperationException("Saved device folder changed during binding.");
        await EnsureLibrarySafetyAsync(db, root, null, ct);
        var target = await db.DapSyncTargets.FindAsync([marker.TargetId], ct);
        // The target row is created on first bind and otherwise updated. The target and the
        // device's TargetId are saved in one commit.
        if (target == null)
        {
            target = new DapSyncTarget { Id = marker.TargetId };
            db.DapSyncTargets.Add(target);
        }
        target.LastBoundRoot = root;
        device.TargetId = marker.TargetId;
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return new DapTargetBinding(marker.TargetId, root);
    }

    /// <summary>
    /// Checks an already bound folder: the marker id matches, the lock file exists, the target is
    /// known to the database, and no library folder overlaps. It does not take the lease.
    /// </summary>
    public async Task ValidateAsync(Guid targetId, string? root, CancellationToken ct)
    {
        EnsureLocal();
        root = NormalizeRoot(root);
        EnsureNoLinks(files.Path.Combine(root, MarkerName));
        EnsureNoLinks(files.Path.Combine(root, LeaseName));
        if ((await ReadMarkerAsync(root, ct)).TargetId != targetId)
            throw new InvalidOperationException("The attached target does not match the configured device.");
        // A missing lock file is reported rather than recreated; only BindAsync creates it.
        if (!files.File.Exists(files.Path.Combine(root, LeaseName)))
            throw new IOException("Device lease is missing; explicitly bind the folder again.");
        await using var db = await contexts.CreateDbContextAsync(ct);
        if (!await db.DapSyncTargets.AnyAsync(x => x.Id == targetId, ct))
            throw new InvalidOperationException("Target has not been bound to this library.");
        await EnsureLibrarySafetyAsync(db, root, null, ct);
    }

    /// <summary>
    /// Validates, opens the existing lock file exclusively, then validates again while holding it.
    /// FileMode.Open makes the open fail if the lock file vanished between these steps.
    /// </summary>
    public async Task<IAsyncDisposable> AcquireLeaseAsync(Guid targetId, string? root, CancellationToken ct)
    {
        await ValidateAsync(targetId, root, ct);
        var lease = files.FileStream.New(
            files.Path.Combine(root!, LeaseName), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        // If the second validation fails, the lease is released before the exception propagates.
        // On success the caller owns disposing it.
        try { await ValidateAsync(targetId, root, ct); return lease; }
        catch { await lease.DisposeAsync(); throw; }
    }

    private sealed record Marker(int Version, Guid TargetId);
}
