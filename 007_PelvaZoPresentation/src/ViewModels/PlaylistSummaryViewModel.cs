/*
 * Holds one playlist's bindable fields for a browser window and turns them into display strings: a
 * last-played time in local time, a description that falls back to a generated one, and a track
 * count with the right plural. The generated properties raise change notifications for the strings
 * they feed, so the view refreshes a derived string whenever one of its raw fields changes.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// Display model for the playlist browser window.
/// </summary>
public partial class PlaylistSummaryViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSpotifyLinked;
    /// <summary>
    /// Changing TrackCount also notifies TrackCountDisplay, so the label stays in step with the
    /// number.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TrackCountDisplay))] private int _trackCount;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DescriptionDisplay))] private string _description;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DescriptionDisplay))] private string _aiGeneratedDescription;
    [ObservableProperty] private bool _isDynamic;
    /// <summary>
    /// Both formatted views read this timestamp, so one change notifies both of them.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(LastPlayedFormatted))][NotifyPropertyChangedFor(nameof(LastPlayedDisplay))] private DateTime? _lastPlayedAt;

    public int Id { get; set; }

    /// <summary>
    /// Formatted local-time display of persisted LastPlayedAt.
    /// Returns "Never" when null.
    /// </summary>
    public string LastPlayedFormatted =>
        LastPlayedAt.HasValue
            ? DateTime.SpecifyKind(LastPlayedAt.Value, DateTimeKind.Utc).ToLocalTime().ToString("g")
            : "Never";

    /// <summary>
    /// A user description wins whenever it has non-whitespace text. Otherwise the generated one is
    /// shown with a prefix. When both are blank the result is null rather than an empty string.
    /// </summary>
    public string DescriptionDisplay =>
        string.IsNullOrWhiteSpace(Description)
            ? (!string.IsNullOrWhiteSpace(AiGeneratedDescription) ? $"Generated description: {AiGeneratedDescription}" : null)
            : Description;

    /// <summary>
    /// The singular form is used only for exactly 1: 1 gives "1 track", while 0 gives "0 tracks".
    /// </summary>
    public string TrackCountDisplay => $"{TrackCount} track{(TrackCount == 1 ? string.Empty : "s")}";

    /// <summary>
    /// The stored value is treated as UTC whatever its Kind, then converted to local time, so the
    /// shown date can differ from the stored UTC date near midnight.
    /// </summary>
    public string LastPlayedDisplay =>
        LastPlayedAt.HasValue
            ? DateTime.SpecifyKind(LastPlayedAt.Value, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd")
            : "Never";

    [ObservableProperty][NotNull] private string _name = string.Empty;
    [ObservableProperty][NotNull] private string _playlistType = "static";
}
