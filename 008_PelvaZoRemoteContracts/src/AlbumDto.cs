/*
 * Carries one album's ID, title, artist, optional year and track count.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record AlbumDto(
    string Id,
    string Title,
    string Artist,
    int? Year,
    int TrackCount);
