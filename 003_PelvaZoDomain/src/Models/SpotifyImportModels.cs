namespace PelvaZo.Domain.Models;

/// <summary>
/// TrackCount is null when the service reports no count.
/// </summary>
public sealed class SpotifyPlaylistInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public int? TrackCount { get; init; }
}

public sealed class SpotifyImportOptions
{
    public string PlaylistNameOverride { get; init; } = string.Empty;
}

/// <summary>
/// The factories ensure that Messages is never null.
/// </summary>
public sealed class SpotifyImportResult
{
    public static SpotifyImportResult Failed(string message, IReadOnlyList<string>? messages = null) => new()
    {
        Success = false,
        Message = message,
        Messages = messages ?? []
    };

    public static SpotifyImportResult Completed(
        string message,
        int? playlistId,
        int resolvedCount,
        int failedCount,
        IReadOnlyList<string>? messages = null) => new()
    {
        Success = true,
        Message = message,
        PlaylistId = playlistId,
        ResolvedCount = resolvedCount,
        FailedCount = failedCount,
        Messages = messages ?? []
    };

    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int? PlaylistId { get; init; }
    public int ResolvedCount { get; init; }
    public int FailedCount { get; init; }
    public IReadOnlyList<string> Messages { get; init; } = [];
}

/// <summary>
/// Per-track decision supplied to CommitPlaylistImportAsync for tracks that needed
/// manual review. Matching is positional: the i-th preflight track with a
/// manualReview match is the i-th entry. Without a decision, a track that needed
/// user selection is skipped (never silently promoted).
/// </summary>
public enum SpotifyImportDecisionKind
{
    UseProposedMatch,
    UseSelectedCandidate,
    SkipTrack
}

/// <summary>
/// With UseSelectedCandidate, SelectedTrackId names the local track to keep.
/// </summary>
public sealed class SpotifyTrackImportDecision
{
    /// <summary>Local track id to keep, or null for SkipTrack.</summary>
    public int? SelectedTrackId { get; init; }

    public SpotifyImportDecisionKind Kind { get; init; }
}

/// <summary>
/// Changed is false when the resync found no differences; warnings are collected without failing
/// the resync.
/// </summary>
public sealed class SpotifyPlaylistResyncResult
{
    public bool Changed { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PlaylistId { get; init; }
    public int AddedCount { get; init; }
    public int RemovedCount { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
