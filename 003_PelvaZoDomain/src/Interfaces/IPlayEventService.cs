namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Records track play events for smart playlist generation.
/// Uses the Interface Segregation Principle (ISP) by exposing only event logging operations.
/// </summary>
public interface IPlayEventService
{
    /// <summary>
    /// Logs a new play event when a track starts playing.
    /// </summary>
    /// <param name="trackId">ID of the track being played.</param>
    /// <param name="playlistId">Optional playlist ID if playing from a playlist (null if from library).</param>
    /// <param name="playedAtUtc">UTC timestamp when playback started.</param>
    /// <param name="playDurationMs">Duration played in milliseconds (0 for start-only events).</param>
    /// <param name="wasCompleted">True if track played to completion (&gt;80%).</param>
    /// <param name="wasSkipped">True if track was skipped (&lt;10%).</param>
    Task RecordAsync(
        int trackId,
        int? playlistId,
        DateTime playedAtUtc,
        int playDurationMs,
        bool wasCompleted,
        bool wasSkipped,
        bool isFinal,
        CancellationToken cancellationToken = default);
}
