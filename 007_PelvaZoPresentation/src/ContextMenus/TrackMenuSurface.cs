/*
 * Names the views a track menu can be opened from.
 */
namespace PelvaZo.Presentation.ContextMenus;

public enum TrackMenuSurface
{
    Library,
    AlbumDrilldown,
    Folder,
    PlaylistEditor,
    Queue,
    Details,
}
