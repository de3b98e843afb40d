/*
 * Holds per-track bookkeeping for enrichment and analysis: a Has...Data flag for each external
 * source, fetch times for some of them, file checks and a hash, an attempt counter, similarity
 * state and a tag extractor version, linked back to its Track.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// Which enrichment and analysis steps have run for a track.
/// </summary>
public class TrackProcessingStatus
{
    /// <summary>
    /// There is no Id of its own; TrackId and the Track navigation both point at the owning track.
    /// </summary>
    public int TrackId { get; set; }
    /// <summary>
    /// Only AcoustId also keeps a score, and Discogs, Genius and LastFm have a flag but no
    /// fetched-at time.
    /// </summary>
    public DateTime? AcoustIdFetchedAt { get; set; }
    public double? AcoustIdScore { get; set; }
    public DateTime? AcousticBrainzFetchedAt { get; set; }
    public DateTime? AudioDbFetchedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public int EnrichmentAttemptCount { get; set; }
    public bool FileExists { get; set; }
    public string? FileHash { get; set; }
    public bool HasAcoustIdData { get; set; }
    public bool HasAcousticBrainzData { get; set; }
    public bool HasAudioDbData { get; set; }
    public bool HasDiscogsData { get; set; }
    public bool HasGeniusData { get; set; }
    public bool HasLastFmData { get; set; }
    public bool HasMusicBrainzData { get; set; }
    public DateTime? LastVerifiedAt { get; set; }
    public DateTime? MusicBrainzFetchedAt { get; set; }
    public string? MusicBrainzId { get; set; }
    public bool SimilaritiesComputed { get; set; }
    public DateTime? SimilaritiesComputedAt { get; set; }
    public int? TagExtractorVersion { get; set; }
    public DateTime UpdatedAt { get; set; }

    public Track Track { get; set; } = null!;
}
