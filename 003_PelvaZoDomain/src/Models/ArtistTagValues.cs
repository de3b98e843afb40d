/*
 * Holds artist and album-artist tag lists, each allowing several values.
 */
namespace PelvaZo.Domain.Models;

public sealed record ArtistTagValues(
    IReadOnlyList<string> Artists,
    IReadOnlyList<string> AlbumArtists);
