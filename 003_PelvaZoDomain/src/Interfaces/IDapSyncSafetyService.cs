using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// The reviewed device sync: a target is bound to a confirmed root, a preview is made, and only
/// the previewed token is executed.
/// </summary>
public interface IDapSyncSafetyService
{
    Task<DapTargetBinding> BindTargetAsync(int deviceId, string confirmedRootPath, CancellationToken ct = default);
    Task<DapSyncPreview> PreviewReviewedSyncAsync(int deviceId, IProgress<DapSyncProgress>? progress = null, CancellationToken ct = default);
    Task<DapSyncResult> ExecuteReviewedSyncAsync(Guid previewToken, IProgress<DapSyncProgress>? progress = null, CancellationToken ct = default);
    /// <summary>
    /// Null when the device has no recorded run.
    /// </summary>
    Task<DapSyncResult?> GetLastRunAsync(int deviceId, CancellationToken ct = default);
}
