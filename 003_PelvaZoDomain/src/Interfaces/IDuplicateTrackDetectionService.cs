/*
 * Contract for duplicate checks: one track or many against a playlist by id, and duplicate pairs
 * found within a single playlist.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IDuplicateTrackDetectionService
{
    Task<DuplicateCheckResult>                      CheckAsync(int playlistId, int trackId, CancellationToken ct = default);
    Task<IReadOnlyList<DuplicateCheckResult>>       CheckManyAsync(int playlistId, IEnumerable<int> trackIds, CancellationToken ct = default);
    Task<IReadOnlyList<IntraPlaylistDuplicatePair>> FindIntraPlaylistDuplicatesAsync(int playlistId, CancellationToken ct = default);
}
