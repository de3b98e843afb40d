/*
 * Stores scores per dimension plus an overall score for one pair of tracks, TrackA and TrackB,
 * stamped with when they were computed and a cache version.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// Cached similarity scores for a pair of tracks.
/// </summary>
public class SongSimilarityCache
{
    public int Id { get; set; }
    public int CacheVersion { get; set; }
    public DateTime ComputedAt { get; set; }
    public int? EraScore { get; set; }
    public int? GenreScore { get; set; }
    public int? InstrumentationScore { get; set; }
    public int? LyricalScore { get; set; }
    public int? MoodScore { get; set; }
    /// <summary>
    /// Every score, the overall one included, is nullable, so a dimension without a value stays
    /// null rather than zero.
    /// </summary>
    public int? OverallSimilarityScore { get; set; }
    public int? ProductionScore { get; set; }
    public int? SubgenreScore { get; set; }
    public int? TempoScore { get; set; }
    public int? ToneScore { get; set; }
    public int TrackAId { get; set; }
    public int TrackBId { get; set; }
    public int? VocalScore { get; set; }

    public Track TrackA { get; set; } = null!;
    public Track TrackB { get; set; } = null!;
}
