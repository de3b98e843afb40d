using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

/// <summary>
/// Maps the short track view of the remote API (playlist rows, queue items) into the domain model.
/// </summary>
internal static class RemoteTrackMapper
{
    /// <summary>
    /// As in the browse mapper, FilePath holds the stream link, or "" (not playable) without a
    /// stream builder.
    /// </summary>
    public static Track ToDomain(TrackDto dto, Func<int, Uri>? streamUriBuilder) => new()
    {
        Id = dto.Id,
        FilePath = streamUriBuilder?.Invoke(dto.Id).ToString() ?? string.Empty,
        Title = dto.Title,
        Artist = dto.Artist,
        Album = dto.Album,
        AlbumArtist = dto.AlbumArtist,
        Year = dto.Year,
        TrackNumber = dto.TrackNumber,
        DiscNumber = dto.DiscNumber,
        DurationMs = dto.DurationMs,
        FileFormat = dto.FileFormat,
        Bitrate = dto.Bitrate,
        SampleRate = dto.SampleRate,
        PlayCount = dto.PlayCount,
        UserRating = dto.UserRating,
        IsFavorite = dto.IsFavorite,
    };
}
