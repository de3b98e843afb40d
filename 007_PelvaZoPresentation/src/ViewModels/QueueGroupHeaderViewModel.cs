using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// Display shell for a queue group-header row. Carries only the fields a group-header row
/// binds to, plus two local display fields: <see cref="SummaryText"/> and
/// <see cref="ExpandCollapseIndicator"/>.
/// </summary>
public partial class QueueGroupHeaderViewModel : ObservableObject
{
    public string GroupName { get; }
    public int? GroupSourcePlaylistId { get; }
    public int PlayedCount { get; }
    public int TotalCount { get; }

    /// <summary>Header display text: the group name followed by the played/total counts.</summary>
    public string SummaryText => $"{GroupName}  ({PlayedCount}/{TotalCount})";

    /// <summary>Whether the group is expanded; drives <see cref="ExpandCollapseIndicator"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpandCollapseIndicator))]
    private bool isExpanded = true;

    /// <summary>Expand/collapse chevron composed from <see cref="IsExpanded"/>.</summary>
    public string ExpandCollapseIndicator => IsExpanded ? "▾" : "▸";

    /// <summary>
    /// Both are always false, so a header row never takes the current-track or played styling.
    /// </summary>
    public bool IsCurrentItem => false;
    public bool IsPlayed => false;

    /// <summary>
    /// The counts are stored as given and are not checked against each other, so SummaryText shows
    /// whatever the caller passes.
    /// </summary>
    public QueueGroupHeaderViewModel(string groupName, int playedCount, int totalCount, int? groupSourcePlaylistId, bool isExpanded)
    {
        GroupName = groupName;
        PlayedCount = playedCount;
        TotalCount = totalCount;
        GroupSourcePlaylistId = groupSourcePlaylistId;
        // This goes through the generated property, which also raises the change for
        // ExpandCollapseIndicator.
        IsExpanded = isExpanded;
    }
}
