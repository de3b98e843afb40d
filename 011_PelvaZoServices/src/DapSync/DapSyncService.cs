/*
 * Manages DAP sync configuration (devices, their playlist profiles and target bindings) and
 * exposes the reviewed preview-then-execute sync flow. Every configuration change runs inside the
 * run coordinator's MutateAsync, keyed by device id, or null when creating a device. Each change
 * opens its own short-lived DbContext, saves, then invalidates the planner's data for that device
 * so the next preview sees the change. Previews come from the planner as a token, and execution
 * takes that token through the coordinator. The older untokened entry points either adapt that
 * preview or throw NotSupportedException.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.IO.Abstractions;

namespace PelvaZo.Services.DapSync;

public sealed class DapSyncService : IDapSyncService, IDapSyncSafetyService
{
    /// <summary>
    /// Factory rather than a shared context, so each operation and each coordinated callback gets
    /// its own context, disposed when it finishes.
    /// </summary>
    private readonly IDbContextFactory<PelvaZoDbContext> _contexts;
    private readonly DapSyncPlanner _planner;
    private readonly DapTargetAccess _targets;
    private readonly DapSyncRunCoordinator _coordinator;
    private readonly Microsoft.Extensions.Logging.ILogger<DapSyncService> _logger;
    /// <summary>
    /// Optional gate; when it is absent the service behaves as local and EnsureLocal never throws.
    /// </summary>
    private readonly IRemoteModeGate? _mode;

    internal DapSyncService(IDbContextFactory<PelvaZoDbContext> contexts, DapSyncPlanner planner,
        DapTargetAccess targets, DapSyncRunCoordinator coordinator,
        Microsoft.Extensions.Logging.ILogger<DapSyncService> logger, IRemoteModeGate? mode = null)
    {
        _contexts = contexts;
        _planner = planner;
        _targets = targets;
        _coordinator = coordinator;
        _logger = logger;
        _mode = mode;
    }

    private void EnsureLocal()
    {
        if (_mode?.IsRemote == true)
            throw new InvalidOperationException("DAP sync requires the local library.");
    }

    public async Task<List<SyncDevice>> GetDevicesAsync(CancellationToken ct = default)
    {
        EnsureLocal();
        await using var db = await _contexts.CreateDbContextAsync(ct);
        return await db.SyncDevices.AsNoTracking().Include(x => x.Profiles).ThenInclude(x => x.Playlist)
            .ToListAsync(ct);
    }

    public async Task<SyncDevice> CreateDeviceAsync(string name, string rootPath, string folderTemplate,
        CancellationToken ct = default)
    {
        SyncDevice? device = null;
        // A null key is passed because the device has no id until SaveChangesAsync assigns one.
        await _coordinator.MutateAsync(null, async () =>
        {
            await using var db = await _contexts.CreateDbContextAsync(ct);
            device = new SyncDevice { Name = name, RootPath = rootPath, FolderTemplate = folderTemplate, CreatedAt = DateTime.UtcNow };
            db.SyncDevices.Add(device);
            await db.SaveChangesAsync(ct);
        }, ct);
        // The device is assigned inside the callback, so this assumes MutateAsync has run it
        // before completing.
        return device!;
    }

    public Task UpdateDeviceAsync(SyncDevice device, CancellationToken ct = default)
        => _coordinator.MutateAsync(device.Id, async () =>
        {
            await using var db = await _contexts.CreateDbContextAsync(ct);
            var tracked = await db.SyncDevices.SingleAsync(x => x.Id == device.Id, ct);
            // Both paths are made absolute and stripped of trailing separators before comparing,
            // so "D:\Music\" and "D:\Music" count as equal and keep the binding. A real change
            // clears TargetId, so the device must be bound again before syncing.
            if (!DapTargetAccess.PathComparer.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(tracked.RootPath)),
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(device.RootPath))))
                tracked.TargetId = null;
            tracked.Name = device.Name; tracked.RootPath = device.RootPath; tracked.FolderTemplate = device.FolderTemplate;
            await db.SaveChangesAsync(ct); _planner.Invalidate(device.Id);
        }, ct);

    public Task DeleteDeviceAsync(int deviceId, CancellationToken ct = default)
        => _coordinator.MutateAsync(deviceId, async () =>
        {
            await using var db = await _contexts.CreateDbContextAsync(ct);
            // Profiles are loaded with the device so they can be removed explicitly along with its
            // sync logs. An unknown id returns early without saving or invalidating.
            var device = await db.SyncDevices.Include(x => x.Profiles).SingleOrDefaultAsync(x => x.Id == deviceId, ct);
            if (device is null) return;
            var logs = await db.SyncLogs.Where(x => x.DeviceId == deviceId).ToListAsync(ct);
            db.SyncLogs.RemoveRange(logs); db.SyncProfiles.RemoveRange(device.Profiles); db.SyncDevices.Remove(device);
            await db.SaveChangesAsync(ct); _planner.Invalidate(deviceId);
            _logger.LogInformation("Removed DAP configuration {Id}; target ownership and recovery evidence retained", deviceId);
        }, ct);

    public Task AddPlaylistToDeviceAsync(int deviceId, int playlistId, CancellationToken ct = default)
        => _coordinator.MutateAsync(deviceId, async () =>
        {
            await using var db = await _contexts.CreateDbContextAsync(ct);
            // Adding an existing device and playlist pair does nothing, and the planner is not
            // invalidated. New profiles include the playlist file by default.
            if (!await db.SyncProfiles.AnyAsync(x => x.DeviceId == deviceId && x.PlaylistId == playlistId, ct))
            { db.SyncProfiles.Add(new SyncProfile { DeviceId = deviceId, PlaylistId = playlistId, IncludePlaylistFile = true }); await db.SaveChangesAsync(ct); _planner.Invalidate(deviceId); }
        }, ct);

    public Task RemovePlaylistFromDeviceAsync(int deviceId, int playlistId, CancellationToken ct = default)
        => _coordinator.MutateAsync(deviceId, async () =>
        {
            await using var db = await _contexts.CreateDbContextAsync(ct);
            // A missing profile is a silent no-op.
            var profile = await db.SyncProfiles.SingleOrDefaultAsync(x => x.DeviceId == deviceId && x.PlaylistId == playlistId, ct);
            if (profile is not null) { db.SyncProfiles.Remove(profile); await db.SaveChangesAsync(ct); _planner.Invalidate(deviceId); }
        }, ct);

    public async Task<DapTargetBinding> BindTargetAsync(int deviceId, string confirmedRootPath, CancellationToken ct = default)
    {
        DapTargetBinding? binding = null;
        await _coordinator.MutateAsync(deviceId, async () =>
        {
            // Binding is done inside the device's mutation, and the planner is invalidated
            // afterwards so previews reflect the new target.
            binding = await _targets.BindAsync(deviceId, confirmedRootPath, ct);
            _planner.Invalidate(deviceId);
        }, ct);
        return binding!;
    }
    /// <summary>
    /// The returned preview carries a token; ExecuteReviewedSyncAsync runs exactly the plan that
    /// token identifies.
    /// </summary>
    public Task<DapSyncPreview> PreviewReviewedSyncAsync(int deviceId, IProgress<DapSyncProgress>? progress = null, CancellationToken ct = default)
        => _planner.CreateAsync(deviceId, progress, ct);

    public Task<DapSyncResult> ExecuteReviewedSyncAsync(Guid previewToken, IProgress<DapSyncProgress>? progress = null, CancellationToken ct = default)
        => _coordinator.ExecuteAsync(previewToken, progress, ct);

    public async Task<DapSyncResult?> GetLastRunAsync(int deviceId, CancellationToken ct = default)
    {
        EnsureLocal();
        await using var db = await _contexts.CreateDbContextAsync(ct);
        // Picks the newest run by StartedAt; a device with no runs yields null.
        var run = await db.DapSyncRuns.AsNoTracking().Where(x => x.DeviceId == deviceId).OrderByDescending(x => x.StartedAt).FirstOrDefaultAsync(ct);
        return run is null ? null : DapSyncJournal.Result(run);
    }

    public async Task<SyncPreview> PreviewSyncAsync(int deviceId, CancellationToken ct = default)
    {
        // Builds a reviewed preview first, then peeks at its plan by token to total the audio
        // entries' ExpectedFingerprint.Length.
        var preview = await PreviewReviewedSyncAsync(deviceId, ct: ct);
        var plan = await _planner.PeekAsync(preview.Token, ct);
        // Only items with a TrackId are listed, and a missing SourcePath becomes an empty string.
        // ReuseVerified is reported as "skip", and every other action as its lowercased enum name,
        // e.g. Copy becomes "copy".
        return new(preview.TrackCount, plan.Files.Where(x => x.Kind == DapSyncFileKind.Audio).Sum(x => x.ExpectedFingerprint.Length),
            preview.FreeBytes, preview.CopyCount, preview.RetainedCount,
            preview.Items.Where(x => x.TrackId is not null).Select(x => new SyncPreviewItem(x.TrackId!.Value, x.SourcePath ?? "", x.DevicePath,
                x.Action == DapSyncAction.ReuseVerified ? "skip" : x.Action.ToString().ToLowerInvariant())).ToList());
    }

    /// <summary>
    /// Untokened execution is refused so that only a reviewed preview can be carried out.
    /// </summary>
    public Task ExecuteSyncAsync(int deviceId, IProgress<SyncProgress>? progress = null, CancellationToken ct = default)
        => throw new NotSupportedException("Execute the displayed preview token with IDapSyncSafetyService.ExecuteReviewedSyncAsync.");

    /// <summary>
    /// Cancellation goes through the coordinator by run id, so this service-wide overload always
    /// throws.
    /// </summary>
    public Task CancelSyncAsync(CancellationToken ct = default) => throw new NotSupportedException("Cancel the captured run ID with IDapSyncRunCoordinator.CancelAsync.");
}
