using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// UI-local display shell for a queue track row.
/// </summary>
public partial class QueueItemViewModel : ObservableObject
{
    public int Id { get; }

    [ObservableProperty]
    private int position;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBadge))]
    [NotifyPropertyChangedFor(nameof(IsPlayed))]
    private QueueItemStatus status;

    /// <summary>
    /// IsCurrentItem wins over Status. The current row always shows "▶" and is never marked played,
    /// whatever its status.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBadge))]
    [NotifyPropertyChangedFor(nameof(IsPlayed))]
    private bool isCurrentItem;

    /// <summary>The queued track, if any.</summary>
    public Track? Track { get; }

    /// <summary>The group label of the queue item.</summary>
    public string? GroupName { get; }

    /// <summary>The source playlist ID of the queue item's group.</summary>
    public int? GroupSourcePlaylistId { get; }

    /// <summary>Display fallback: Track?.Title, else "Unknown Track".</summary>
    public string Title { get; }

    /// <summary>Display fallback: Track?.Artist, else ''.</summary>
    public string Artist { get; }

    /// <summary>Preformatted "m:ss" display string — '' when the item's DurationMs is null.</summary>
    public string DurationFormatted { get; }

    /// <summary>True when the item has a source playlist.</summary>
    public bool BelongsToPlaylist => GroupSourcePlaylistId != null;

    /// <summary>Local composition of the status-badge display string from the status flags.</summary>
    public string StatusBadge => IsCurrentItem
        ? "▶"
        : Status switch
        {
            QueueItemStatus.Played => "✓",
            QueueItemStatus.Skipped => "⊘",
            _ => string.Empty
        };

    /// <summary>Local composition — whether this track row gets the "muted/played" text treatment.</summary>
    public bool IsPlayed => !IsCurrentItem && Status is QueueItemStatus.Played or QueueItemStatus.Skipped;

    /// <summary>
    /// The item is dereferenced at once, so it must not be null.
    /// </summary>
    public QueueItemViewModel(PelvaZo.Domain.Models.QueueItem item)
    {
        Id = item.Id;
        Position = item.Position;
        Track = item.Track;
        Status = item.Status;
        GroupName = item.GroupName;
        GroupSourcePlaylistId = item.GroupSourcePlaylistId;

        // Title, Artist and DurationFormatted are read once here. Later changes to the track are
        // not reflected.
        Title = item.Track?.Title ?? "Unknown Track";
        Artist = item.Track?.Artist ?? string.Empty;
        if (item.DurationMs is { } durationMs)
        {
            // Integer division drops the partial second, and minutes do not roll into hours. For
            // example, 185999 ms gives 185 s, shown as "3:05", and 3725000 ms gives "62:05".
            var seconds = durationMs / 1000;
            DurationFormatted = $"{seconds / 60}:{seconds % 60:D2}";
        }
        else
        {
            DurationFormatted = string.Empty;
        }
    }
}
