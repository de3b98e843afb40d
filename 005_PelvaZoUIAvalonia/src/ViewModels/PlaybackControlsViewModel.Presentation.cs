using System.ComponentModel;
using PelvaZo.Domain.Enums;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// What the Avalonia views show of the player besides the shared state: icon names for the icon
/// control, the window title and whether a playback context is shown. Each follows the state it is
/// derived from.
/// </summary>
public partial class PlaybackControlsViewModel
{
    public string PlayPauseIconKind => IsPlaying ? "mdi-pause" : "mdi-play";

    public string RepeatIconKind =>
        (IsHostSelected ? (_hostSnapshot?.RepeatMode ?? "off").ParseRepeatMode() : RepeatMode) switch
        {
            RepeatMode.One => "mdi-repeat-once",
            RepeatMode.All => "mdi-repeat",
            _ => "mdi-repeat-off"
        };

    public string FavoriteIconKind => CurrentTrackIsFavorite ? "mdi-heart" : "mdi-heart-outline";

    /// <summary>"Title — Artist" of the playing track, or the app's name when nothing plays.</summary>
    public string WindowTitle => (IsHostSelected ? _hostTrack : _currentTrack) is { } track
        ? $"{track.Title} — {track.Artist}"
        : "PelvaZo";

    public bool HasPlaybackContext => !string.IsNullOrEmpty(PlaybackContextLabel);

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        switch (e.PropertyName)
        {
            case nameof(IsPlaying) or nameof(PlayPauseIcon):
                base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(PlayPauseIconKind)));
                break;
            case nameof(RepeatMode) or nameof(RepeatIcon):
                base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(RepeatIconKind)));
                break;
            case nameof(CurrentTrackIsFavorite):
                base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(FavoriteIconKind)));
                break;
            case nameof(CurrentPlayingTrackId) or nameof(NowPlaying):
                base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(WindowTitle)));
                break;
            case nameof(PlaybackContextLabel):
                base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasPlaybackContext)));
                break;
        }
    }
}
