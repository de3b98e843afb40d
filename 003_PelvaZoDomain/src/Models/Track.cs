namespace PelvaZo.Domain.Models;

/// <summary>
/// Represents a track in the music library.
/// </summary>
public class Track
{
    /// <summary>
    /// Gets or sets the unique identifier.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the library folder ID.
    /// </summary>
    public int LibraryFolderId { get; set; }

    /// <summary>
    /// Gets or sets the file path relative to the library folder.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the track title.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Gets or sets the artist name.
    /// </summary>
    public string? Artist { get; set; }

    /// <summary>
    /// Gets or sets the album name.
    /// </summary>
    public string? Album { get; set; }

    /// <summary>
    /// Gets or sets the album artist name.
    /// </summary>
    public string? AlbumArtist { get; set; }

    /// <summary>
    /// Gets or sets the release year.
    /// </summary>
    public int? Year { get; set; }

    /// <summary>
    /// Gets or sets the track number within the album.
    /// </summary>
    public int? TrackNumber { get; set; }

    /// <summary>
    /// Gets or sets the disc number for multi-disc albums.
    /// </summary>
    public int? DiscNumber { get; set; }

    /// <summary>
    /// Gets or sets the duration in milliseconds.
    /// </summary>
    public int? DurationMs { get; set; }

    /// <summary>
    /// Gets or sets the bitrate.
    /// </summary>
    public int? Bitrate { get; set; }

    /// <summary>
    /// Gets or sets the sample rate.
    /// </summary>
    public int? SampleRate { get; set; }

    /// <summary>
    /// Gets or sets the file format/codec type (from Atl - MP3, FLAC, AAC, M4A, OPUS, etc).
    /// </summary>
    public string? FileFormat { get; set; }

    /// <summary>
    /// Gets or sets the file size in bytes.
    /// </summary>
    public long? FileSizeBytes { get; set; }

    /// <summary>
    /// Gets or sets the number of times this track has been played.
    /// </summary>
    public int PlayCount { get; set; }

    /// <summary>
    /// Gets or sets the last played date and time.
    /// </summary>
    public DateTime? LastPlayedAt { get; set; }

    /// <summary>
    /// Gets or sets the number of times this track was skipped.
    /// </summary>
    public int SkipCount { get; set; }

    /// <summary>
    /// Gets or sets the number of times this track was played through completely.
    /// </summary>
    public int CompletedCount { get; set; }

    /// <summary>
    /// Gets or sets the total playback duration in milliseconds (sum of all play sessions).
    /// </summary>
    public int TotalPlayDurationMs { get; set; }

    /// <summary>
    /// Gets or sets the user rating (0-5 stars).
    /// </summary>
    public int? UserRating { get; set; }

    /// <summary>
    /// Gets or sets whether the track is marked as a favorite.
    /// </summary>
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Gets or sets whether the track is hidden from the library.
    /// </summary>
    public bool IsHidden { get; set; }

    /// <summary>
    /// Gets or sets whether the track is a live recording.
    /// </summary>
    public bool IsLive { get; set; }

    /// <summary>
    /// Gets or sets user notes or comments about the track.
    /// </summary>
    public string? UserNotes { get; set; }

    /// <summary>
    /// Gets or sets the last playback error reason (if any).
    /// </summary>
    public string? PlaybackErrorReason { get; set; }

    /// <summary>
    /// Gets or sets the last playback error timestamp.
    /// </summary>
    public DateTime? PlaybackErrorAt { get; set; }

    /// <summary>
    /// Gets or sets the BPM (beats per minute).
    /// </summary>
    public int? Bpm { get; set; }

    /// <summary>
    /// Gets or sets the energy level (0-100).
    /// </summary>
    public int? EnergyLevel { get; set; }

    /// <summary>
    /// Gets or sets the brightness level (0-100).
    /// </summary>
    public int? Brightness { get; set; }

    /// <summary>
    /// Gets or sets the warmth level (0-100).
    /// </summary>
    public int? Warmth { get; set; }

    /// <summary>
    /// Gets or sets the distortion level (0-100).
    /// </summary>
    public int? DistortionLevel { get; set; }

    /// <summary>
    /// Gets or sets the dynamic range (0-100).
    /// </summary>
    public int? DynamicRange { get; set; }

    /// <summary>
    /// Gets or sets the vocal prominence (0-100).
    /// </summary>
    public int? VocalProminence { get; set; }

    /// <summary>
    /// Gets or sets the music video URL.
    /// </summary>
    public string? MusicVideoUrl { get; set; }

    /// <summary>
    /// Gets or sets the album artwork URL.
    /// </summary>
    public string? ArtworkUrl { get; set; }

    /// <summary>
    /// Gets or sets the language detected.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// Gets or sets the ReplayGain track gain in dB (ATL reportedReplayGainTrackGain).
    /// Use as a volume adjustment for track-level normalization.
    /// </summary>
    public float? ReplayGainTrackGain { get; set; }

    /// <summary>
    /// Gets or sets the ReplayGain track peak (ATL reportedReplayGainTrackPeak).
    /// Use to prevent clipping when applying track gain or when no gain is available.
    /// </summary>
    public float? ReplayGainTrackPeak { get; set; }

    /// <summary>
    /// Gets or sets the ReplayGain album gain in dB (ATL reportedReplayGainAlbumGain).
    /// Use as a volume adjustment for album-level normalization.
    /// </summary>
    public float? ReplayGainAlbumGain { get; set; }

    /// <summary>
    /// Gets or sets the ReplayGain album peak (ATL reportedReplayGainAlbumPeak).
    /// Use to prevent clipping when applying album gain.
    /// </summary>
    public float? ReplayGainAlbumPeak { get; set; }

    /// <summary>
    /// Gets or sets the creation date.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets the last update date.
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Gets or sets the library folder navigation property.
    /// </summary>
    public LibraryFolder? LibraryFolder { get; set; }

    /// <summary>
    /// Gets or sets the track processing status.
    /// </summary>
    public TrackProcessingStatus? ProcessingStatus { get; set; }

    /// <summary>
    /// Gets or sets related genres.
    /// </summary>
    public ICollection<TrackGenre> Genres { get; set; } = new List<TrackGenre>();

    /// <summary>
    /// Gets or sets related subgenres.
    /// </summary>
    public ICollection<TrackSubgenre> Subgenres { get; set; } = new List<TrackSubgenre>();

    /// <summary>
    /// Gets or sets related moods.
    /// </summary>
    public ICollection<TrackMood> Moods { get; set; } = new List<TrackMood>();

    /// <summary>
    /// Gets or sets related themes.
    /// </summary>
    public ICollection<TrackTheme> Themes { get; set; } = new List<TrackTheme>();

    /// <summary>
    /// Gets or sets related instruments.
    /// </summary>
    public ICollection<TrackInstrument> Instruments { get; set; } = new List<TrackInstrument>();

    /// <summary>
    /// Gets or sets vocal characteristics.
    /// </summary>
    public TrackVocalCharacteristics? VocalCharacteristics { get; set; }

    /// <summary>
    /// Gets or sets production style.
    /// </summary>
    public TrackProductionStyle? ProductionStyle { get; set; }

    /// <summary>
    /// Gets or sets enricher attempt records.
    /// </summary>
    public ICollection<TrackEnricherAttempt> EnricherAttempts { get; set; } = new List<TrackEnricherAttempt>();

    /// <summary>
    /// Gets or sets play history.
    /// </summary>
    public ICollection<PlayHistory> PlayHistories { get; set; } = new List<PlayHistory>();
}
