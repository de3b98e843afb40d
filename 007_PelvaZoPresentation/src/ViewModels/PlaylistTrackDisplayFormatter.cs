/*
 * Supplies fallback text for showing a track in playlist lists: the file name without its
 * extension for a null title, placeholder labels for a missing artist or album, and a millisecond
 * duration where null counts as zero.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

public static class PlaylistTrackDisplayFormatter
{
    public static string Title(Track track)
    {
        return track.Title ?? Path.GetFileNameWithoutExtension(track.FilePath);
    }

    public static string Artist(Track track)
    {
        return track.Artist ?? "Unknown Artist";
    }

    public static string Album(Track track)
    {
        return track.Album ?? "Unknown Album";
    }

    public static string Duration(int? durationMs)
    {
        return TrackDisplayFormatter.FormatDuration(TimeSpan.FromMilliseconds(durationMs ?? 0));
    }
}
