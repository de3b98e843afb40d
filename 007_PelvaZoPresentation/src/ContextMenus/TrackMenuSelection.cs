/*
 * Summarises selected tracks for a menu: their ids, whether all are favourites, and a rating only
 * when exactly one is selected.
 */
namespace PelvaZo.Presentation.ContextMenus;

public sealed record TrackMenuSelection(
    IReadOnlyList<int> TrackIds,
    bool AllFavorite,
    int? SingleRating)
{
    public static TrackMenuSelection Empty { get; } = new(Array.Empty<int>(), false, null);

    public int Count => TrackIds.Count;

    public static TrackMenuSelection From(IEnumerable<(int Id, bool IsFavorite, int? Rating)> tracks)
    {
        var list = tracks.ToList();
        // Returning Empty here keeps AllFavorite false, because All() on an empty list would be
        // true.
        if (list.Count == 0) return Empty;

        var ids = list.Select(t => t.Id).ToList();
        var favAll = list.All(t => t.IsFavorite);
        // Two tracks rated 4 and 4 still give null.
        int? single = list.Count == 1 ? list[0].Rating : null;
        return new TrackMenuSelection(ids, favAll, single);
    }
}
