/*
 * Contract for building an artist compilation from options, with a preview call that returns track
 * and artist counts for the same options.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IArtistCompilationService
{
    Task<(int TrackCount, int ArtistCount)> PreviewCountAsync(ArtistCompilationOptions options, CancellationToken cancellationToken = default);

    Task<ArtistCompilationResult> CreateCompilationAsync(ArtistCompilationOptions options, CancellationToken cancellationToken = default);
}
