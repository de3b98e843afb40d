/*
 * Throttles progress for one observer by dropping mid-transfer updates that repeat the last
 * forwarded run, phase, path and file count within 100 ms. First, zero-byte and completing reports
 * always pass, and ForFile turns byte callbacks into reports.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.DapSync;

internal sealed class DapProgressReporter(IProgress<DapSyncProgress> observer, TimeProvider clock) : IProgress<DapSyncProgress>
{
    private DapSyncProgress? _last;
    private long _reportedAt;

    public void Report(DapSyncProgress value)
    {
        long now = clock.GetTimestamp();
        // A report with an unknown total (zero or less) counts as mid-transfer, so it is always
        // subject to the throttle.
        if (_last is not null && _last.RunId == value.RunId && _last.Phase == value.Phase && _last.CurrentPath == value.CurrentPath
            && _last.CompletedFiles == value.CompletedFiles && value.ProcessedBytes != 0 && (value.TotalBytes <= 0 || value.ProcessedBytes < value.TotalBytes)
            && clock.GetElapsedTime(_reportedAt, now) < TimeSpan.FromMilliseconds(100)) return;
        _last = value; _reportedAt = now; observer.Report(value);
    }

    public static Action<long, long>? ForFile(IProgress<DapSyncProgress>? progress, int deviceId, string path, Guid runId = default,
        DapSyncPhase phase = DapSyncPhase.Verifying, int completedFiles = 0, int totalFiles = 0) => progress is null ? null
        : (done, total) => progress.Report(new(runId, deviceId, phase, completedFiles, totalFiles, done, total, path));
}
