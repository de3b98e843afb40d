/*
 * Turns a track selection into the flat list of context-menu items for one surface. Build first
 * collects Def records into ordered groups for the surface, then flattens them. While flattening
 * it drops local-only items outside local mode, puts a Separator between non-empty groups, and
 * works out each item's final enabled state from its own flag, the writes setting and whether
 * several tracks are selected. The Rate item's submenu comes from BuildRatingChildren, and each
 * child takes the parent's enabled state.
 */
namespace PelvaZo.Presentation.ContextMenus;

public static class TrackContextMenuModel
{
    /// <summary>Builds the flat menu item list for the given selection and surface; groups are
    /// separated by Separator items.</summary>
    public static IReadOnlyList<TrackMenuItemState> Build(TrackMenuSelection selection, TrackMenuSurface surface, TrackMenuContext context)
    {
        var count = selection.Count;
        // An empty selection yields an empty list, so no separators or items appear at all.
        if (count == 0) return Array.Empty<TrackMenuItemState>();
        var multi = count > 1;
        var rawGroups = new List<List<Def>>();
        // NewGroup appends the group to rawGroups as soon as it is created, so menu order follows
        // the order of NewGroup calls even when a group is filled afterwards.
        List<Def> NewGroup() { var g = new List<Def>(); rawGroups.Add(g); return g; }

        // Each factory uses the counted header form when multi is true, and the surface code below
        // uses `with` to override single flags.
        static Def Play(bool multi, int count) => new(TrackMenuAction.PlayNow, multi ? $"▶ Play {count} Now" : "▶ Play Now", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true);
        static Def PlayNext(bool multi, int count) => new(TrackMenuAction.PlayNext, multi ? $"⏭ Play {count} Next" : "⏭ Play Next", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true);
        static Def AddQueue(bool multi, int count) => new(TrackMenuAction.AddToQueue, multi ? $"+ Add {count} to Queue" : "+ Add to Queue", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true);
        static Def Favorite(bool multi, int count, bool allFav) => new(TrackMenuAction.ToggleFavorite, allFav ? (multi ? $"❤ Remove {count} from Favorites" : "❤ Remove from Favorites") : (multi ? $"❤ Add {count} to Favorites" : "❤ Add to Favorites"), Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true);
        static Def Rate(bool multi, int count, IReadOnlyList<TrackMenuItemState> children) => new(TrackMenuAction.Rate, multi ? $"★ Rate {count} Tracks" : "★ Rate Track", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true, Children: children);
        static Def AddPlaylist(bool multi, int count) => new(TrackMenuAction.AddToPlaylist, multi ? $"Add {count} to Playlist" : "Add to Playlist", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true);
        static Def Enrich(bool multi, int count) => new(TrackMenuAction.Enrich, multi ? $"🔄 Enrich {count} Tracks…" : "🔄 Enrich This Track…", Mutating: true, SingleOnly: false, LocalOnly: true, Enabled: true);
        static Def ReEnrich(bool multi, int count) => new(TrackMenuAction.ReEnrich, multi ? $"⚙ Re-Enrich {count} Tracks…" : "⚙ Re-Enrich…", Mutating: true, SingleOnly: false, LocalOnly: true, Enabled: true);
        // Reveal is both SingleOnly and LocalOnly, so it is hidden outside local mode and disabled
        // when several tracks are selected.
        static Def Reveal() => new(TrackMenuAction.Reveal, "📁 Reveal in Folder", Mutating: false, SingleOnly: true, LocalOnly: true, Enabled: true);
        static Def Details() => new(TrackMenuAction.Details, "ℹ View Details…", Mutating: false, SingleOnly: true, LocalOnly: false, Enabled: true);
        static Def ShowInLibrary() => new(TrackMenuAction.ShowInLibrary, "Show in Library", Mutating: false, SingleOnly: true, LocalOnly: false, Enabled: true);
        static Def RemoveFromLibrary(bool multi, int count) => new(TrackMenuAction.RemoveFromLibrary, multi ? $"🗑 Remove {count} from Library…" : "🗑 Remove from Library…", Mutating: true, SingleOnly: false, LocalOnly: true, Enabled: true);
        static Def MoveUp(bool multi, int count) => new(TrackMenuAction.MoveUp, multi ? $"Move {count} Up" : "Move Up", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true);
        static Def MoveDown(bool multi, int count) => new(TrackMenuAction.MoveDown, multi ? $"Move {count} Down" : "Move Down", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true);
        static Def RemoveFromPlaylist(bool multi, int count) => new(TrackMenuAction.RemoveFromPlaylist, multi ? $"Remove {count} from Playlist" : "Remove from Playlist", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true);

        switch (surface)
        {
            case TrackMenuSurface.PlaylistEditor:
                NewGroup().AddRange(new[] {
                    Play(multi, count), new Def(TrackMenuAction.PlayFromHere, "Play from Here", Mutating: true, SingleOnly: true, LocalOnly: false, Enabled: true), PlayNext(multi, count), AddQueue(multi, count),
                });
                NewGroup().AddRange(new[] { Favorite(multi, count, selection.AllFavorite), Rate(multi, count, BuildRatingChildren(selection)), AddPlaylist(multi, count) });
                // In the playlist editor, Move Up/Down start with Enabled set from
                // context.CanReorder, and writes must still be enabled for them to end up enabled.
                NewGroup().AddRange(new[] { MoveUp(multi, count) with { Enabled = context.CanReorder }, MoveDown(multi, count) with { Enabled = context.CanReorder }, RemoveFromPlaylist(multi, count) });
                NewGroup().AddRange(new[] { Enrich(multi, count), ReEnrich(multi, count) });
                NewGroup().AddRange(new[] { Reveal(), Details(), ShowInLibrary() });
                break;
            case TrackMenuSurface.Queue:
                // Play is forced to SingleOnly here, so it is disabled for multi-row queue
                // selections. The "Play Next" entry on this surface uses MoveToTop rather than
                // PlayNext.
                NewGroup().AddRange(new[] { Play(multi, count) with { SingleOnly = true }, new Def(TrackMenuAction.MoveToTop, multi ? $"⏭ Play {count} Next" : "⏭ Play Next", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true) });
                // Unlike the playlist editor, queue Move Up/Down are not gated by CanReorder; only
                // writes and the shared rules apply.
                NewGroup().AddRange(new[] { MoveUp(multi, count), MoveDown(multi, count) });
                NewGroup().AddRange(new[] { Favorite(multi, count, selection.AllFavorite), Rate(multi, count, BuildRatingChildren(selection)), AddPlaylist(multi, count) });
                NewGroup().AddRange(new[] { new Def(TrackMenuAction.MarkPlayed, multi ? $"Mark {count} as Played" : "Mark as Played", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true), new Def(TrackMenuAction.MarkUnplayed, multi ? $"Mark {count} as Unplayed" : "Mark as Unplayed", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true) });
                NewGroup().AddRange(new[] { Enrich(multi, count), ReEnrich(multi, count) });
                NewGroup().AddRange(new[] { Reveal(), Details(), ShowInLibrary() });
                var removeGroup = NewGroup();
                removeGroup.Add(new Def(TrackMenuAction.RemoveFromQueue, multi ? $"Remove {count} from Queue" : "Remove from Queue", Mutating: true, SingleOnly: false, LocalOnly: false, Enabled: true));
                // Remove from Playlist is added to the queue's last group only when
                // context.BelongsToPlaylist is set.
                if (context.BelongsToPlaylist) removeGroup.Add(RemoveFromPlaylist(multi, count));
                break;
            default:
                // All remaining surfaces share this layout, and the Library, AlbumDrilldown and
                // Folder checks below adjust it.
                NewGroup().AddRange(new[] { Play(multi, count), PlayNext(multi, count), AddQueue(multi, count) });
                NewGroup().AddRange(new[] { Favorite(multi, count, selection.AllFavorite), Rate(multi, count, BuildRatingChildren(selection)), AddPlaylist(multi, count) });
                NewGroup().AddRange(new[] { Enrich(multi, count), ReEnrich(multi, count) });
                var infoGroup = NewGroup();
                infoGroup.AddRange(new[] { Reveal(), Details() });
                // The Library surface leaves out Show in Library.
                if (surface != TrackMenuSurface.Library) infoGroup.Add(ShowInLibrary());
                // This group holds only a LocalOnly item, so outside local mode it becomes empty
                // and adds no separator.
                if (surface is TrackMenuSurface.Library or TrackMenuSurface.AlbumDrilldown or TrackMenuSurface.Folder) NewGroup().Add(RemoveFromLibrary(multi, count));
                break;
        }

        // Local-only items are hidden outside local mode; a group left empty adds no separator.
        var flat = new List<TrackMenuItemState>();
        foreach (var group in rawGroups)
        {
            var visible = group.Where(d => context.IsLocalMode || !d.LocalOnly).ToList();
            // For example, outside local mode the Enrich/Re-Enrich group filters to nothing and is
            // skipped entirely.
            if (visible.Count == 0) continue;
            // A separator goes in only before a visible group that follows another one, so the
            // list never starts or ends with one.
            if (flat.Count > 0) flat.Add(new TrackMenuItemState(TrackMenuAction.Separator, "", IsVisible: true, IsEnabled: true, IsChecked: false));
            foreach (var d in visible)
            {
                // Mutating items are disabled when writes are off; single-only items when several
                // tracks are selected.
                var enabled = d.Enabled && (!d.Mutating || context.WritesEnabled) && (!d.SingleOnly || !multi);
                // Children are re-created with `with` so that they carry the parent's computed
                // enabled state, and items without a submenu get an empty list.
                flat.Add(new TrackMenuItemState(d.Action, d.Header, IsVisible: true, IsEnabled: enabled) { Children = d.Children?.Select(c => c with { IsEnabled = enabled }).ToList() ?? [] });
            }
        }
        return flat;
    }

    /// <summary>
    /// Builds ten entries from 10 half-stars down to 1 and then a Clear entry with a null
    /// RatingValue. Format(7) gives full=3 and a half star, so the label is "★★★½☆". An entry is
    /// checked only for a single selection whose SingleRating equals its half-star value.
    /// </summary>
    private static IReadOnlyList<TrackMenuItemState> BuildRatingChildren(TrackMenuSelection selection)
    {
        var children = new List<TrackMenuItemState>();
        for (var h = 10; h >= 1; h--)
            children.Add(new TrackMenuItemState(TrackMenuAction.SetRating, StarRatingLabels.Format(h), IsVisible: true, IsEnabled: true, IsChecked: selection.Count == 1 && selection.SingleRating == h, RatingValue: h));
        children.Add(new TrackMenuItemState(TrackMenuAction.SetRating, "✕ Clear Rating", IsVisible: true, IsEnabled: true, IsChecked: false, RatingValue: null));
        return children;
    }

    /// <summary>
    /// Enabled is the item's own flag before the context rules in Build apply, and a null Children
    /// value means the item has no submenu.
    /// </summary>
    private sealed record Def(TrackMenuAction Action, string Header, bool Mutating, bool SingleOnly, bool LocalOnly = false, bool Enabled = true, IReadOnlyList<TrackMenuItemState>? Children = null);
}
