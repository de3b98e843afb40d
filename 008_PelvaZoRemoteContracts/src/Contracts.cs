/*
 * Immutable records describing a remote playback session: a snapshot combining cursor, queue,
 * optional owner and timestamp; a state update sent as flat fields; and stream details listing an
 * original variant plus alternative qualities.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelvaZo.Remote.Contracts;

public sealed record SessionOwnerDto(string DeviceTokenId, string DeviceName);

/// <summary>
/// Owner and UpdatedAt are nullable, so a snapshot can be built without either.
/// </summary>
public sealed record SessionSnapshotDto(
    PlaybackCursorDto Cursor,
    SessionOwnerDto? Owner,
    DateTime? UpdatedAt,
    QueueDto Queue);

/// <summary>
/// Track and queue item ids may be null, while RepeatMode is an unchecked string.
/// </summary>
public sealed record SessionStateUpdateDto(
    int? CurrentTrackId,
    int? CurrentQueueItemId,
    int PositionMs,
    bool IsPaused,
    bool ShuffleEnabled,
    string RepeatMode,
    double Volume);

public sealed record StreamVariantDto(
    string Quality,
    string ContentType,
    int? BitrateKbps,
    bool SupportsRanges);

public sealed record StreamInfoDto(
    int TrackId,
    StreamVariantDto Original,
    bool TranscodingAvailable,
    int MaxConcurrentTranscodes,
    IReadOnlyList<StreamVariantDto> Qualities);
