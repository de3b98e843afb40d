/*
 * Fields a track list can be sorted by; values follow declaration order, so Title is 0 and
 * TotalListenTime is 20, and reordering changes them.
 */
namespace PelvaZo.Domain.Enums
{
    public enum SortOption
    {
        Title,
        Artist,
        Album,
        Year,
        Rating,
        PlayCount,
        DateAdded,
        AlbumArtist,
        TrackNumber,
        DiscNumber,
        Duration,
        SkipCount,
        CompletedCount,
        LastPlayed,
        Bpm,
        Energy,
        FileFormat,
        Bitrate,
        FileSize,
        SampleRate,
        TotalListenTime
    }
}
