/*
 * Wraps one domain queue item for a queue row. Identity, track, grouping and display text are
 * copied once in the constructor and stay fixed, while position, status and the current-item flag
 * are observable and may change later. Changing status or the current-item flag also notifies
 * StatusBadge and IsPlayed, since both derive from those two values; the current item shows the
 * play badge and never counts as played, even when its status is Played or Skipped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// Avalonia-specific view model for a queue item row.
/// Wraps domain QueueItem with display properties and observable state.
/// </summary>
public partial class QueueItemViewModel : ObservableObject
{
    public int Id { get; }
    public Track? Track { get; }
    public string? GroupName { get; }
    public int? GroupSourcePlaylistId { get; }
    public string Title { get; }
    public string Artist { get; }
    public string DurationFormatted { get; }
    public bool BelongsToPlaylist => GroupSourcePlaylistId.HasValue;

    [ObservableProperty]
    private int position;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBadge))]
    [NotifyPropertyChangedFor(nameof(IsPlayed))]
    private QueueItemStatus status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBadge))]
    [NotifyPropertyChangedFor(nameof(IsPlayed))]
    private bool isCurrentItem;

    /// <summary>Status badge text: now-playing, played, or skipped.</summary>
    public string StatusBadge => IsCurrentItem ? "▶" : Status switch
    {
        QueueItemStatus.Played => "✓",
        QueueItemStatus.Skipped => "⊘",
        _ => string.Empty
    };

    /// <summary>True once an item that is not current has been played or skipped.</summary>
    public bool IsPlayed => !IsCurrentItem && (Status == QueueItemStatus.Played || Status == QueueItemStatus.Skipped);

    public QueueItemViewModel(QueueItem item)
    {
        Id = item.Id;
        Position = item.Position;
        Track = item.Track;
        Status = item.Status;
        GroupName = item.GroupName;
        GroupSourcePlaylistId = item.GroupSourcePlaylistId;
        // A missing track gives the title "Unknown Track" and an empty artist.
        Title = item.Track?.Title ?? "Unknown Track";
        Artist = item.Track?.Artist ?? string.Empty;
        if (item.DurationMs.HasValue)
        {
            // Integer division drops leftover milliseconds, and minutes never roll into hours:
            // 185999 ms gives 185 s, shown as "3:05", and 3725000 ms gives "62:05".
            var totalSeconds = item.DurationMs.Value / 1000;
            DurationFormatted = $"{totalSeconds / 60}:{(totalSeconds % 60):D2}";
        }
        else
        {
            DurationFormatted = string.Empty;
        }
    }
}
