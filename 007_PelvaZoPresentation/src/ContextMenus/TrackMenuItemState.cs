/*
 * One menu entry's display state; Children defaults to an empty array, so leaf items need no
 * submenu.
 */
namespace PelvaZo.Presentation.ContextMenus;

public sealed record TrackMenuItemState(
    TrackMenuAction Action,
    string Header,
    bool IsVisible = true,
    bool IsEnabled = true,
    bool IsChecked = false,
    int? RatingValue = null)
{
    public IReadOnlyList<TrackMenuItemState> Children { get; init; } = Array.Empty<TrackMenuItemState>();
}
