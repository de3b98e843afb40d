/*
 * Records one similarity computation run. Status starts as in_progress, counters hold tracks and
 * comparisons done, totals may be unknown, and completion time and error stay null until set.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// One run of the song similarity computation.
/// </summary>
public class SimilarityComputationHistory
{
    public int Id { get; set; }
    public int? CacheVersionUsed { get; set; }
    public int ComparisonsCompleted { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public int ProcessedTrackCount { get; set; }
    public DateTime StartedAt { get; set; }
    public string Status { get; set; } = "in_progress";
    public int? TotalComparisonsNeeded { get; set; }
    public int? TotalTrackCount { get; set; }
}
