/*
 * Copies a Track entity's fields, one to one, into the TrackDto shape that remote clients receive.
 */
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Server.Internal;

internal static class RemoteTrackDtoMapper
{
    public static TrackDto ToDto(Track t) => new(
        t.Id,
        t.Title,
        t.Artist,
        t.Album,
        t.AlbumArtist,
        t.Year,
        t.TrackNumber,
        t.DiscNumber,
        t.DurationMs,
        t.FileFormat,
        t.Bitrate,
        t.SampleRate,
        t.PlayCount,
        t.UserRating,
        t.IsFavorite);
}
