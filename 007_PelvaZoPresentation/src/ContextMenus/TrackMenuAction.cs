/*
 * Lists the actions a track context menu item can carry, in groups separated by blank lines,
 * ending with a Separator entry.
 */
namespace PelvaZo.Presentation.ContextMenus;

public enum TrackMenuAction
{
    PlayNow,
    PlayNext,
    AddToQueue,
    ToggleFavorite,
    Rate,
    SetRating,
    AddToPlaylist,
    Enrich,
    ReEnrich,
    Reveal,
    Details,

    ShowInLibrary,
    RemoveFromLibrary,

    PlayFromHere,
    MoveUp,
    MoveDown,
    MoveToTop,
    RemoveFromQueue,

    RemoveFromPlaylist,

    MarkPlayed,
    MarkUnplayed,

    Separator,
}
