/*
 * Holds the artist tags read from one track's file, plus an optional error.
 */
namespace PelvaZo.Domain.Models;

public sealed record ArtistTagReadResult(
    int TrackId,
    string FilePath,
    ArtistTagValues Values,
    string? Error = null);
