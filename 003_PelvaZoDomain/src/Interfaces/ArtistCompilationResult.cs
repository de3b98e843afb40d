/*
 * Immutable result of an artist compilation: the required playlist plus track counts.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public record ArtistCompilationResult
{
    public required Playlist Playlist { get; init; }
    public int TotalTracksConsidered { get; init; }
    public int TracksIncluded { get; init; }
}
