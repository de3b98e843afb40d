using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>One row of the playlist editor: a track at its position in the playlist.</summary>
public sealed class PlaylistTrackViewModel(PlaylistTrack entry)
{
    public int TrackId { get; } = entry.TrackId;
    public int Position { get; } = entry.Position;
    public Track Track { get; } = entry.Track;
    public string Title { get; } = PlaylistTrackDisplayFormatter.Title(entry.Track);
    public string Artist { get; } = PlaylistTrackDisplayFormatter.Artist(entry.Track);
    public string Album { get; } = PlaylistTrackDisplayFormatter.Album(entry.Track);
    public string DurationFormatted { get; } = PlaylistTrackDisplayFormatter.Duration(entry.Track.DurationMs);
    /// <summary>Who put the track in the playlist: the user, or the generator that filled it.</summary>
    public string AddedBy { get; } = entry.UserAdded ? "You" : "Generated";
}
