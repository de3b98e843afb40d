namespace PelvaZo.Presentation.Services;

/// <summary>
/// The view the library pane shows.
/// </summary>
public enum LibraryViewMode
{
    Tracks,
    Artists,
    Albums,
    Genres,
    Moods,
    Location,
    Playlists,
    PlaylistEditor,
    Network
}
