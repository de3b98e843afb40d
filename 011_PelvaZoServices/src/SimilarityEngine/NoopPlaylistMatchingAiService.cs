/*
 * Implements the playlist matching AI contract without doing any work, so each call finishes
 * synchronously with an empty result map.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Placeholder AI service that makes no AI calls and returns empty results.
/// </summary>
public sealed class NoopPlaylistMatchingAiService : IPlaylistMatchingAiService
{
    /// <summary>
    /// Returns an already completed task whose style map has no entries, so a lookup for any track
    /// key finds nothing.
    /// </summary>
    public Task<IReadOnlyDictionary<int, IReadOnlyList<string>>> ClassifyStylesAsync(
        IReadOnlyCollection<string> seedStyles,
        IReadOnlyList<PlaylistMatchingTrack> tracks,
        CancellationToken cancellationToken = default)
    {
        _ = seedStyles;
        _ = tracks;
        _ = cancellationToken;
        return Task.FromResult<IReadOnlyDictionary<int, IReadOnlyList<string>>>(
            new Dictionary<int, IReadOnlyList<string>>());
    }

    public Task<IReadOnlyDictionary<int, PlaylistAiVerdict>> ReviewAsync(
        IReadOnlyCollection<string> seedStyles,
        IReadOnlyList<PlaylistMatchingTrack> tracks,
        CancellationToken cancellationToken = default)
    {
        _ = seedStyles;
        _ = tracks;
        _ = cancellationToken;
        // A new empty dictionary is built on each call, so callers share no state and no verdict
        // exists for any track.
        return Task.FromResult<IReadOnlyDictionary<int, PlaylistAiVerdict>>(
            new Dictionary<int, PlaylistAiVerdict>());
    }
}
