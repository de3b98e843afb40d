/*
 * Holds one full playback state as a record, where the track, playlist and queue item ids may be
 * null.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record HostPlaybackSnapshotDto(
    long Revision,
    int? TrackId,
    string State,
    int PositionMs,
    int DurationMs,
    double Volume,
    bool ShuffleEnabled,
    string RepeatMode,
    string Context,
    int? PlaylistId,
    int? QueueItemId
);
