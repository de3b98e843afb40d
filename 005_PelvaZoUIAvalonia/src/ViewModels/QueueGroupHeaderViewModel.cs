using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// Presentation model for a playlist group header row in the Queue list.
/// Rendered using a different DataTemplate from queue items.
/// </summary>
public partial class QueueGroupHeaderViewModel : ObservableObject
{
    public string GroupName { get; }
    public int? GroupSourcePlaylistId { get; }
    /// <summary>
    /// PlayedCount and TotalCount are fixed at construction; a changed group needs a new header,
    /// since SummaryText never re-notifies.
    /// </summary>
    public int PlayedCount { get; }
    public int TotalCount { get; }

    /// <summary>
    /// Whether this group is expanded (children shown) or collapsed (children hidden).
    /// Default is true (expanded).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpandCollapseIndicator))]
    private bool isExpanded = true;

    /// <summary>
    /// Neither count is checked, so PlayedCount may exceed TotalCount and still show, for example
    /// "Rock  (5/3)".
    /// </summary>
    public QueueGroupHeaderViewModel(string groupName, int playedCount, int totalCount, int? groupSourcePlaylistId, bool isExpanded)
    {
        GroupName = groupName;
        PlayedCount = playedCount;
        TotalCount = totalCount;
        GroupSourcePlaylistId = groupSourcePlaylistId;
        // Assigns the backing field directly so construction raises no PropertyChanged for
        // IsExpanded or ExpandCollapseIndicator.
        this.isExpanded = isExpanded;
    }

    /// <summary>Summary text: "Name  (N/T)" format.</summary>
    public string SummaryText => $"{GroupName}  ({PlayedCount}/{TotalCount})";

    /// <summary>Expand/collapse toggle indicator text.</summary>
    public string ExpandCollapseIndicator => IsExpanded ? "▾" : "▸";

    /// <summary>Group headers are never the "current item".</summary>
    public bool IsCurrentItem => false;

    /// <summary>Group headers do not represent played items — they always show as "not played."</summary>
    public bool IsPlayed => false;
}
