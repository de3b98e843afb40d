/*
 * Immutable row pairing a source path with a planned action and reason.
 */
namespace PelvaZo.Domain.Models;

public sealed record DapSyncPreviewItem(
    int? TrackId,
    string SourcePath,
    string? DevicePath,
    DapSyncAction Action,
    string Reason
);
