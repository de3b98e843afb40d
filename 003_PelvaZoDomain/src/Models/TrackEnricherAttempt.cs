namespace PelvaZo.Domain.Models;

/// <summary>
/// Tracks how many times a track has been attempted for enricher <c>SourceName</c>.
/// Once <c>AttemptCount</c> reaches the configured maximum, the enricher skips the track.
/// </summary>
public class TrackEnricherAttempt
{
    public int Id { get; set; }

    public int TrackId { get; set; }

    /// <summary>Stable identifier for the enricher (matches <see cref="EnricherResult.SourceName"/>).</summary>
    public string SourceName { get; set; } = string.Empty;

    /// <summary>
    /// Number of attempts made for this source; once it reaches the configured maximum, the
    /// enricher stops trying this track.
    /// </summary>
    public int AttemptCount { get; set; }

    public DateTime? LastAttemptUtc { get; set; }

    /// <summary>
    /// Message from the most recent failed attempt, if any.
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>True if the external source confirmed the track is not in its catalog.</summary>
    public bool IsPermanentFailure { get; set; }

    public Track Track { get; set; } = null!;
}
