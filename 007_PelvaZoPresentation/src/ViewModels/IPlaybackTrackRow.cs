using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// What the playback controls read and set on a front end's track row.
/// </summary>
public interface IPlaybackTrackRow
{
    int Id { get; }
    string FilePath { get; }
    int? DurationMs { get; }
    TimeSpan Duration { get; }
    ReplayGainTrack PlaybackGainMetadata { get; }
    string Title { get; }
    string Artist { get; }
    string Album { get; }
    bool IsFavorite { get; set; }
    int? UserRating { get; set; }
    bool IsPlaying { get; set; }
    bool IsPlaybackPaused { get; set; }
    bool IsCurrentlyPlaying { get; set; }
    string? FileFormat { get; }
    void UpdateStats(int playCount, int skipCount, int completedCount, DateTime? lastPlayedAt, long totalPlayDurationMs);
}
