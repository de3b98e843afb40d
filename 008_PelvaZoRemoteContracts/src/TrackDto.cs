#region snippet_TrackDto
namespace PelvaZo.Remote.Contracts;

/// <summary>Track metadata exposed by the remote API.</summary>
public sealed record TrackDto(
    int Id,
    string Title,
    string Artist,
    string Album,
    string AlbumArtist,
    int? Year,
    int? TrackNumber,
    int? DiscNumber,
    int? DurationMs,
    string FileFormat,
    int? Bitrate,
    int? SampleRate,
    int PlayCount,
    int? UserRating,
    bool IsFavorite);
#endregion
