/*
 * Flags for the place a track menu opens; omitted flags take these defaults.
 */
namespace PelvaZo.Presentation.ContextMenus;

public sealed record TrackMenuContext(
    bool WritesEnabled = true,
    bool IsLocalMode = true,
    bool CanReorder = false,
    bool BelongsToPlaylist = false,
    bool IsInLibraryView = false);
