/*
 * Carries one artist's ID, name, and album and track totals.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record ArtistDto(
    string Id,
    string Name,
    int AlbumCount,
    int TrackCount);
