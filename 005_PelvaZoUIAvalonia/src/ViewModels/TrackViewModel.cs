/*
 * Wraps a domain Track as an observable row for the Avalonia track list. The constructor copies
 * the entity into source-generated observable properties, replaces a missing title, artist or
 * album with a fallback, and joins multi-valued collections into comma-separated text. Read-only
 * properties turn those values into display strings. NotifyPropertyChangedFor attributes keep each
 * derived string in step with the fields it reads. After construction, UpdateStats is the only way
 * this code refreshes play counters, and IsPlaying together with IsPlaybackPaused drives the
 * playback indicator.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class TrackViewModel : ObservableObject, IPlaybackTrackRow
{
    /// <summary>
    /// Built once from the Track in the constructor and never reassigned, so later metadata edits
    /// on this row do not change it.
    /// </summary>
    public ReplayGainTrack PlaybackGainMetadata { get; }

    /// <summary>
    /// Database identifier.
    /// </summary>
    public int Id { get; }

    /// <summary>
    /// Absolute path to the audio file.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Duration in milliseconds.
    /// </summary>
    public int? DurationMs { get; }

    /// <summary>
    /// Leading indicator: ▶ when playing, Ⅱ when paused, blank otherwise.
    /// </summary>
    public string PlaybackIndicator => IsPlaying
        ? (IsPlaybackPaused ? "Ⅱ" : "▶")
        : string.Empty;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _artist = string.Empty;

    [ObservableProperty]
    private string _album = string.Empty;

    [ObservableProperty]
    private string _genre = string.Empty;

    [ObservableProperty]
    private string _mood = string.Empty;

    [ObservableProperty]
    private int? _year;

    [ObservableProperty]
    private int? _trackNumber;

    [ObservableProperty]
    private int? _discNumber;

    [ObservableProperty]
    private TimeSpan _duration;

    [ObservableProperty]
    private bool _isFavorite;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StarDisplay), nameof(UserRating))]
    private int? _rating;

    [ObservableProperty]
    private string? _artworkPath;

    /// <summary>
    /// Both playing flags notify PlaybackIndicator because it reads both; IsPlaybackPaused only
    /// matters while IsPlaying is true, so paused with not-playing shows blank.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlaybackIndicator))]
    private bool _isPlaying;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlaybackIndicator))]
    private bool _isPlaybackPaused;

    [ObservableProperty]
    private string? _albumArtist;

    // --- Music metadata / library columns ---

    [ObservableProperty]
    private int? _bpm;

    [ObservableProperty]
    private string? _key;

    [ObservableProperty]
    private string? _tone;

    [ObservableProperty]
    private string? _subgenre;

    [ObservableProperty]
    private string? _vocalStyle;

    [ObservableProperty]
    private string? _instrumentation;

    [ObservableProperty]
    private string? _productionStyle;

    [ObservableProperty]
    private string? _era;

    [ObservableProperty]
    private string? _lyricThemes;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// PlayCount is the denominator of both rates, so it refreshes SkipRate and CompletionRate
    /// together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SkipRate), nameof(CompletionRate))]
    private int _playCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SkipRate))]
    private int _skipCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CompletionRate))]
    private int _completedCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalListenTime))]
    private long _totalPlayDurationMs;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastPlayedFormatted))]
    private DateTime? _lastPlayedAt;

    [ObservableProperty]
    private DateTime _dateAdded;

    // --- Technical metadata ---

    [ObservableProperty]
    private string? _fileFormat;

    [ObservableProperty]
    private int? _bitrate;

    [ObservableProperty]
    private long? _fileSizeBytes;

    [ObservableProperty]
    private int? _sampleRate;

    [ObservableProperty]
    private int? _energyLevel;

    public string DurationFormatted => TrackDisplayFormatter.FormatDuration(Duration);

    /// <summary>
    /// Expects Rating in 0..5; for example 3 gives "★★★☆☆", while a value outside that range makes
    /// the string constructor throw.
    /// </summary>
    public string StarDisplay =>
        Rating is null ? string.Empty : new string('★', Rating.Value) + new string('☆', 5 - Rating.Value);

    /// <summary>
    /// The stored value is treated as UTC whatever its Kind, then shown in local time; null shows
    /// "Never".
    /// </summary>
    public string LastPlayedFormatted =>
        LastPlayedAt.HasValue
            ? DateTime.SpecifyKind(LastPlayedAt.Value, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "Never";

    public string BpmFormatted => Bpm is null ? string.Empty : Bpm.Value.ToString();

    /// <summary>
    /// The stored number is shown as-is with a percent sign, so 72 becomes "72%".
    /// </summary>
    public string EnergyFormatted => EnergyLevel is null ? string.Empty : $"{EnergyLevel.Value}%";

    public string BitrateFormatted => Bitrate is null ? string.Empty : $"{Bitrate.Value} kbps";

    /// <summary>
    /// Sizes under 1 MiB show whole kilobytes and larger ones show megabytes with one decimal; for
    /// example 512000 gives "500 KB" and 5242880 gives "5.0 MB", with separators following the
    /// current culture.
    /// </summary>
    public string FileSizeFormatted => FileSizeBytes is null
        ? string.Empty
        : FileSizeBytes.Value < 1_048_576
            ? $"{FileSizeBytes.Value / 1024.0:F0} KB"
            : $"{FileSizeBytes.Value / 1_048_576.0:F1} MB";

    /// <summary>
    /// G4 drops trailing zeros, so 44100 gives "44.1 kHz" and 48000 gives "48 kHz".
    /// </summary>
    public string SampleRateFormatted => SampleRate is null ? string.Empty : $"{SampleRate.Value / 1000.0:G4} kHz";

    public string TotalListenTime
    {
        get
        {
            var ts = TimeSpan.FromMilliseconds(TotalPlayDurationMs);
            // 5400000 ms is 1.5 hours and shows "1h 30m"; under an hour only minutes appear and
            // seconds are dropped, so 59 seconds shows "0m".
            return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes}m" : $"{ts.Minutes}m";
        }
    }

    /// <summary>
    /// With no plays a dash is shown instead of dividing by zero; 3 skips in 12 plays gives 25
    /// percent, formatted by the current culture.
    /// </summary>
    public string SkipRate => PlayCount > 0 ? $"{(double)SkipCount / PlayCount:P0}" : "—";
    public string CompletionRate => PlayCount > 0 ? $"{(double)CompletedCount / PlayCount:P0}" : "—";

    public TrackViewModel(Track track)
    {
        PlaybackGainMetadata = ReplayGainTrack.FromTrack(track);
        Id = track.Id;
        FilePath = track.FilePath;
        DurationMs = track.DurationMs;

        // Map Track entity to ViewModel
        Title = track.Title ?? Path.GetFileNameWithoutExtension(track.FilePath);
        Artist = track.Artist ?? "Unknown Artist";
        Album = track.Album ?? "Unknown Album";
        // Genre and Mood become an empty string when their collections are empty, whereas
        // Subgenre, Instrumentation and LyricThemes below become null.
        Genre = track.Genres.Count > 0 ? string.Join(", ", track.Genres.Select(g => g.Genre)) : string.Empty;
        Mood = track.Moods.Count > 0 ? string.Join(", ", track.Moods.Select(m => m.Mood)) : string.Empty;
        Year = track.Year;
        TrackNumber = track.TrackNumber;
        DiscNumber = track.DiscNumber;
        // A missing duration becomes a zero TimeSpan, while DurationMs keeps the null.
        Duration = TimeSpan.FromMilliseconds(track.DurationMs ?? 0);
        IsFavorite = track.IsFavorite;
        Rating = track.UserRating;
        ArtworkPath = track.ArtworkUrl;
        AlbumArtist = track.AlbumArtist;

        Bpm = track.Bpm;
        EnergyLevel = track.EnergyLevel;
        FileFormat = track.FileFormat;
        Bitrate = track.Bitrate;
        FileSizeBytes = track.FileSizeBytes;
        SampleRate = track.SampleRate;

        PlayCount = track.PlayCount;
        SkipCount = track.SkipCount;
        CompletedCount = track.CompletedCount;
        TotalPlayDurationMs = track.TotalPlayDurationMs;
        LastPlayedAt = track.LastPlayedAt;
        DateAdded = track.CreatedAt;

        Subgenre = track.Subgenres.Count > 0 ? string.Join(", ", track.Subgenres.Select(s => s.Subgenre)) : null;
        // The null-conditional leaves VocalStyle and ProductionStyle null when the related record
        // is absent.
        VocalStyle = track.VocalCharacteristics?.VocalStyle;
        Instrumentation = track.Instruments.Count > 0 ? string.Join(", ", track.Instruments.Select(i => i.Instrument)) : null;
        ProductionStyle = track.ProductionStyle?.ProductionStyle;
        LyricThemes = track.Themes.Count > 0 ? string.Join(", ", track.Themes.Select(t => t.Theme)) : null;
    }

    /// <summary>
    /// Each assignment goes through a generated setter, so every changed counter raises its own
    /// notification plus those for SkipRate, CompletionRate, TotalListenTime or
    /// LastPlayedFormatted.
    /// </summary>
    public void UpdateStats(int playCount, int skipCount, int completedCount, DateTime? lastPlayedAt, long totalPlayDurationMs)
    {
        PlayCount = playCount;
        SkipCount = skipCount;
        CompletedCount = completedCount;
        LastPlayedAt = lastPlayedAt;
        TotalPlayDurationMs = totalPlayDurationMs;
    }

    /// <summary>
    /// Unpacks a TrackPlaybackStats into the positional overload, so both paths update the same
    /// properties.
    /// </summary>
    public void UpdateStats(TrackPlaybackStats stats) =>
        UpdateStats(stats.PlayCount, stats.SkipCount, stats.CompletedCount, stats.LastPlayedAt, stats.TotalPlayDurationMs);

    /// <summary>
    /// Parameterless constructor for design-time previews and testing.
    /// </summary>
    public TrackViewModel()
    {
        // Gain metadata comes from an empty Track; the string properties keep their empty defaults
        // and Duration stays zero.
        PlaybackGainMetadata = ReplayGainTrack.FromTrack(new Track());
        Id = 0;
        FilePath = string.Empty;
    }

    /// <summary>
    /// Writes go through IsPlaying's generated setter, so PlaybackIndicator is notified, but no
    /// change is raised under the name IsCurrentlyPlaying itself.
    /// </summary>
    public bool IsCurrentlyPlaying
    {
        get => IsPlaying;
        set => IsPlaying = value;
    }

    /// <summary>
    /// Alias for Rating. Rating's generated setter raises the change under both names and notifies
    /// StarDisplay.
    /// </summary>
    public int? UserRating
    {
        get => Rating;
        set => Rating = value;
    }
}
