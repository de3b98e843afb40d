/*
 * Carries one named playback command, with each optional argument left null unless that command
 * sets it.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record HostPlaybackCommandDto(
    string Command,
    int? TrackId = null,
    int[]? TrackIds = null,
    int? PlaylistId = null,
    int? QueueItemId = null,
    int? PositionMs = null,
    double? Volume = null,
    bool? ShuffleEnabled = null,
    string? RepeatMode = null
);
