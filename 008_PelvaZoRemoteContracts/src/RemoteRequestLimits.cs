namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Maximum accepted sizes for remote requests. The host
/// rejects larger values with <c>400</c> <c>code=bad-request</c>; long
/// listenings and track-only mutation batches are accepted at the maxima.
/// </summary>
public static class RemoteRequestLimits
{
    /// <summary>The longest accepted single listening, in milliseconds (24 hours).</summary>
    public const int MaxPlayDurationMs = 86_400_000;

    /// <summary>The largest accepted track-only mutation batch.</summary>
    public const int MaxTrackIdsPerMutation = 500;

    /// <summary>The largest accepted extended-M3U import, in entries.</summary>
    public const int MaxPlaylistImportEntries = 5000;

    /// <summary>The longest accepted extended-M3U line, in characters
    /// (longer lines are truncated, never rejected).</summary>
    public const int MaxPlaylistLineLength = 2048;

    /// <summary>The longest accepted playback position/seek value, in
    /// milliseconds (7 days).</summary>
    public const int MaxPlaybackPositionMs = 604_800_000;
}
