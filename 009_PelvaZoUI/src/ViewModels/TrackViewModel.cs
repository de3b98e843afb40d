/*
 * Wraps a stored Track as one list row. The constructor copies each value from the Track once and
 * fills a missing title, artist or album with a fallback. Editable values are observable
 * properties. Each formatted text is recomputed on every read. NotifyPropertyChangedFor raises
 * change notices for the computed values that depend on a field, so bound cells refresh when that
 * field changes. UpdateStats replaces the play counters in one call after the row exists.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// One track row of the library, queue and playlist lists. The property names are the binding
/// paths that <see cref="Services.TrackColumnService"/> gives its columns.
/// </summary>
public partial class TrackViewModel : ObservableObject, IPlaybackTrackRow
{
    /// <summary>
    /// These get-only values are set only in the constructor, so they never change and never raise
    /// change notices.
    /// </summary>
    public int Id { get; }
    public string FilePath { get; }
    /// <summary>Null when the file's length is unknown; <see cref="Duration"/> is then zero.</summary>
    public int? DurationMs { get; }
    public ReplayGainTrack PlaybackGainMetadata { get; }
    public bool IsSemanticMatch { get; }
    public string? SemanticMatchLabel { get; }
    public string? SemanticMatchReason { get; }

    /// <summary>
    /// Changing the title also notifies DisplayTitle, so a playing row keeps its ▶ or Ⅱ marker in
    /// front of the new text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayTitle))] private string _title;
    [ObservableProperty] private string _artist;
    [ObservableProperty] private string _album;
    [ObservableProperty] private string? _albumArtist;
    [ObservableProperty] private string _genre;
    [ObservableProperty] private int? _year;
    /// <summary>The track number as shown; null when the file has none.</summary>
    [ObservableProperty] private string? _trackNumber;
    [ObservableProperty] private int? _discNumber;
    [ObservableProperty] private TimeSpan _duration;
    [ObservableProperty] private DateTime _dateAdded;
    [ObservableProperty] private bool _isFavorite;
    [ObservableProperty] private int? _userRating;
    [ObservableProperty] private bool _isSelected;
    /// <summary>The row's status in the play queue; null outside a queue.</summary>
    [ObservableProperty] private QueueItemStatus? _queueItemStatus;
    /// <summary>
    /// Both playback flags notify DisplayTitle. IsPlaybackPaused only picks between Ⅱ and ▶, and it
    /// has no visible effect while IsPlaying is false.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayTitle))] private bool _isPlaying;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayTitle))] private bool _isPlaybackPaused;
    /// <summary>
    /// PlayCount is the divisor of both rates, so it notifies both of them. SkipCount and
    /// CompletedCount each notify only their own rate.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SkipRate), nameof(CompletionRate))] private int _playCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SkipRate))] private int _skipCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CompletionRate))] private int _completedCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalListenTime))] private long _totalPlayDurationMs;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LastPlayedFormatted))] private DateTime? _lastPlayedAt;
    [ObservableProperty] private int? _bpm;
    [ObservableProperty] private int? _energyLevel;
    [ObservableProperty] private string? _fileFormat;
    [ObservableProperty] private int? _bitrate;
    [ObservableProperty] private long? _fileSizeBytes;
    [ObservableProperty] private int? _sampleRate;

    /// <param name="isSemanticMatch">The row is a search hit by meaning rather than by text.</param>
    public TrackViewModel(Track track, bool isSemanticMatch = false, string? semanticMatchLabel = null, string? semanticMatchReason = null)
    {
        IsSemanticMatch = isSemanticMatch;
        SemanticMatchLabel = semanticMatchLabel;
        SemanticMatchReason = semanticMatchReason;
        Id = track.Id;
        FilePath = track.FilePath;
        DurationMs = track.DurationMs;
        PlaybackGainMetadata = ReplayGainTrack.FromTrack(track);
        // A missing title falls back to the file name without its extension; for example,
        // "C:\Music\song.mp3" shows as "song".
        _title = track.Title ?? Path.GetFileNameWithoutExtension(track.FilePath);
        _artist = track.Artist ?? "Unknown Artist";
        _album = track.Album ?? "Unknown Album";
        _albumArtist = track.AlbumArtist;
        // Genre names are joined as one cell text, such as "Rock, Pop". A track with no genres
        // gets an empty string.
        _genre = string.Join(", ", track.Genres.Select(g => g.Genre));
        _year = track.Year;
        // Stored as text for display; a null track number stays null.
        _trackNumber = track.TrackNumber?.ToString();
        _discNumber = track.DiscNumber;
        _duration = TimeSpan.FromMilliseconds(track.DurationMs ?? 0);
        _dateAdded = track.CreatedAt;
        _isFavorite = track.IsFavorite;
        _userRating = track.UserRating;
        _playCount = track.PlayCount;
        _skipCount = track.SkipCount;
        _completedCount = track.CompletedCount;
        _totalPlayDurationMs = track.TotalPlayDurationMs;
        _lastPlayedAt = track.LastPlayedAt;
        _bpm = track.Bpm;
        _energyLevel = track.EnergyLevel;
        _fileFormat = track.FileFormat;
        _bitrate = track.Bitrate;
        _fileSizeBytes = track.FileSizeBytes;
        _sampleRate = track.SampleRate;
    }

    /// <summary>Same flag as <see cref="IsPlaying"/>.</summary>
    public bool IsCurrentlyPlaying
    {
        get => IsPlaying;
        set => IsPlaying = value;
    }

    /// <summary>The title, led by ▶ while playing or Ⅱ while paused.</summary>
    public string DisplayTitle => IsPlaying ? $"{(IsPlaybackPaused ? "Ⅱ" : "▶")} {Title}" : Title;

    public string DurationFormatted => TrackDisplayFormatter.FormatDuration(Duration);

    /// <summary>Stored times are UTC; shown in local time.</summary>
    public string LastPlayedFormatted => LastPlayedAt is { } at
        ? DateTime.SpecifyKind(at, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
        : "Never";

    /// <summary>
    /// Missing values format to an empty string, so the cell stays blank rather than showing zero.
    /// </summary>
    public string BpmFormatted => Bpm?.ToString() ?? string.Empty;
    /// <summary>
    /// An energy level of 75 shows as "75%".
    /// </summary>
    public string EnergyFormatted => EnergyLevel is { } e ? $"{e}%" : string.Empty;
    /// <summary>
    /// A bitrate of 320 shows as "320 kbps".
    /// </summary>
    public string BitrateFormatted => Bitrate is { } b ? $"{b} kbps" : string.Empty;
    /// <summary>
    /// The rate is converted to kHz with up to four significant digits; for example, 44100 shows as
    /// "44.1 kHz" and 48000 as "48 kHz".
    /// </summary>
    public string SampleRateFormatted => SampleRate is { } r ? $"{r / 1000.0:G4} kHz" : string.Empty;

    /// <summary>Whole KB under 1 MiB, MB with one decimal above.</summary>
    public string FileSizeFormatted => FileSizeBytes switch
    {
        null => string.Empty,
        < 1_048_576 and var b => $"{b / 1024.0:F0} KB",
        var b => $"{b / 1_048_576.0:F1} MB",
    };

    public string TotalListenTime
    {
        get
        {
            var time = TimeSpan.FromMilliseconds(TotalPlayDurationMs);
            // Hours come from TotalHours, so long totals don't wrap into days, and seconds are
            // dropped. For example, 5,400,000 ms shows as "1h 30m", 93,600,000 ms as "26h 0m", and
            // anything under a minute as "0m".
            return time.TotalHours >= 1 ? $"{(int)time.TotalHours}h {time.Minutes}m" : $"{time.Minutes}m";
        }
    }

    /// <summary>A dash until the track has been played.</summary>
    public string SkipRate => PlayCount > 0 ? $"{(double)SkipCount / PlayCount:P0}" : "—";
    /// <summary>
    /// The ratio is shown as a whole percentage; for example, 3 completions out of 4 plays show as
    /// "75%".
    /// </summary>
    public string CompletionRate => PlayCount > 0 ? $"{(double)CompletedCount / PlayCount:P0}" : "—";

    /// <summary>Replaces the play counters with the stored ones.</summary>
    public void UpdateStats(int playCount, int skipCount, int completedCount, DateTime? lastPlayedAt, long totalPlayDurationMs)
    {
        // Each setter raises notices only when its value actually differs, so counters that didn't
        // change cause no refresh of their dependent cells.
        PlayCount = playCount;
        SkipCount = skipCount;
        CompletedCount = completedCount;
        LastPlayedAt = lastPlayedAt;
        TotalPlayDurationMs = totalPlayDurationMs;
    }
}
