namespace PelvaZo.Domain.Models;

/// <summary>
/// Summarizes a completed automatic enrichment run.
/// </summary>
/// <param name="OccurredAtUtc">UTC timestamp when the run finished (wall clock).</param>
/// <param name="TrackId">Track row id.</param>
/// <param name="TrackTitle">Display title snapshot at enrichment time.</param>
/// <param name="EnrichedCount">Fields added or updated by enrichers (delta of filled metadata fields).</param>
/// <param name="AttemptedSourceCount">Sources that returned non-null results in this run.</param>
/// <param name="TotalDurationMs">Wall-clock duration of the enrichment pipeline in milliseconds.</param>
/// <param name="Outcome">Short label such as completed or completed_no_changes.</param>
public sealed record EnrichmentRunSummary(
    DateTime OccurredAtUtc,
    int TrackId,
    string TrackTitle,
    int EnrichedCount,
    int AttemptedSourceCount,
    double TotalDurationMs,
    string Outcome);
