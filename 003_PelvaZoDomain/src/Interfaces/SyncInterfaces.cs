/*
 * Records for syncing tracks to a device: per-track preview items with an action, a preview
 * totalling tracks, bytes and device free space, and running progress reports.
 */
using System.Collections.Generic;

namespace PelvaZo.Domain.Interfaces;

public record SyncPreviewItem(
    int TrackId,
    string SourcePath,
    string DevicePath,
    string Action
);

public record SyncPreview(
    int TotalTracks,
    long TotalBytes,
    long DeviceFreeBytes,
    int NewTracks,
    int RemovedTracks,
    List<SyncPreviewItem> Items
);

public record SyncProgress(
    int Current,
    int Total,
    string CurrentFile,
    long BytesCopied,
    long TotalBytes
);
