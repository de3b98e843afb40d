using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.UI.Avalonia.Services;

/// <summary>
/// No-op implementation of <see cref="IDuplicateTrackDetectionService"/> for the Avalonia client.
/// Every track is reported as <see cref="DuplicateConfidence.None"/>
/// so that the UI doesn't show false duplicate indicators.
/// </summary>
internal sealed class NoDuplicateTrackDetectionService : IDuplicateTrackDetectionService
{
    /// <summary>
    /// Echoes the given id so callers can match each result to the track they asked about.
    /// </summary>
    public Task<DuplicateCheckResult> CheckAsync(int playlistId, int trackId, CancellationToken ct = default) =>
        Task.FromResult(new DuplicateCheckResult { TrackId = trackId, Confidence = DuplicateConfidence.None });

    public Task<IReadOnlyList<DuplicateCheckResult>> CheckManyAsync(
        int playlistId,
        IEnumerable<int> trackIds,
        CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<DuplicateCheckResult>>(
            trackIds.Select(id => new DuplicateCheckResult { TrackId = id, Confidence = DuplicateConfidence.None }).ToList()
        );

    public Task<IReadOnlyList<IntraPlaylistDuplicatePair>> FindIntraPlaylistDuplicatesAsync(
        int playlistId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<IntraPlaylistDuplicatePair>>(Array.Empty<IntraPlaylistDuplicatePair>());
}
