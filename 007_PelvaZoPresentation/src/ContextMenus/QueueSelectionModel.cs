namespace PelvaZo.Presentation.ContextMenus;

/// <summary>A queue row reduced to what selection/reorder logic needs: its id, whether it can be
/// selected, and whether it's the now-playing track.</summary>
public sealed record QueueRowInfo(int Id, bool IsSelectable, bool IsPlaying);

/// <summary>Selection helpers for multi-row reorder (Move Up/Down) in the queue.</summary>
public static class QueueSelectionModel
{
    /// <summary>Selected ids in current queue order (filter rows by selection, preserve display
    /// order).</summary>
    public static IReadOnlyList<int> GetSelectedInQueueOrder(IReadOnlyList<QueueRowInfo> rows, IEnumerable<int> selectedIds)
    {
        // Duplicate ids collapse in the set; rows that are not selectable are dropped even if
        // their id was selected.
        var set = selectedIds.ToHashSet();
        return rows.Where(r => r.IsSelectable && set.Contains(r.Id)).Select(r => r.Id).ToList();
    }

    /// <summary>Move Up is allowed only when at least one selected row has a non-selected,
    /// selectable neighbour above it.</summary>
    public static bool CanMoveUp(IReadOnlyList<QueueRowInfo> rows, IEnumerable<int> selectedIds)
        => CanMove(rows, selectedIds, -1);

    /// <summary>
    /// Move Down mirrors Move Up: some selected row needs a non-selected, selectable neighbour
    /// below it.
    /// </summary>
    public static bool CanMoveDown(IReadOnlyList<QueueRowInfo> rows, IEnumerable<int> selectedIds)
        => CanMove(rows, selectedIds, 1);

    /// <summary>
    /// True when a selectable, selected row is the now-playing track; an empty selection gives
    /// false.
    /// </summary>
    public static bool ContainsPlaying(IReadOnlyList<QueueRowInfo> rows, IEnumerable<int> selectedIds)
    {
        var set = selectedIds.ToHashSet();
        return rows.Any(r => r.IsSelectable && r.IsPlaying && set.Contains(r.Id));
    }

    /// <summary>
    /// Direction -1 looks at the row above, 1 at the row below; only selectable rows count as
    /// neighbours, so a non-selectable row between two is skipped over.
    /// </summary>
    private static bool CanMove(IReadOnlyList<QueueRowInfo> rows, IEnumerable<int> selectedIds, int direction)
    {
        var set = selectedIds.ToHashSet();
        var movable = rows.Where(r => r.IsSelectable).ToList();
        for (int i = 0; i < movable.Count; i++)
        {
            // Despite the name, this is the index of the neighbour in the given direction, not a
            // selected row.
            var selected = i + direction;
            if (selected < 0 || selected >= movable.Count) continue;
            // A selected row whose neighbour is also selected cannot move on its own, so a
            // contiguous selected block at the top gives false for Move Up.
            if (!set.Contains(movable[i].Id) || set.Contains(movable[selected].Id)) continue;
            return true;
        }
        return false;
    }
}
