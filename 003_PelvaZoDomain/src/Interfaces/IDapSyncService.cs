/*
 * Contract for syncing to DAP devices: devices are created, updated and deleted, playlists are
 * attached to or detached from a device by id, and a sync is previewed, run with optional progress
 * reports, or cancelled.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IDapSyncService
{
    Task<SyncPreview> PreviewSyncAsync(int deviceId, CancellationToken ct = default);
    /// <summary>
    /// Preview and execution take the same device id; CancelSyncAsync takes no device id, only a
    /// token.
    /// </summary>
    Task ExecuteSyncAsync(int deviceId, IProgress<SyncProgress>? progress = null, CancellationToken ct = default);
    Task CancelSyncAsync(CancellationToken ct = default);
    Task<List<SyncDevice>> GetDevicesAsync(CancellationToken ct = default);
    Task<SyncDevice> CreateDeviceAsync(string name, string rootPath, string? folderTemplate, CancellationToken ct = default);
    Task UpdateDeviceAsync(SyncDevice device, CancellationToken ct = default);
    Task DeleteDeviceAsync(int deviceId, CancellationToken ct = default);
    Task AddPlaylistToDeviceAsync(int deviceId, int playlistId, CancellationToken ct = default);
    Task RemovePlaylistFromDeviceAsync(int deviceId, int playlistId, CancellationToken ct = default);
}
