using System.Collections.Concurrent;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Keeps the summaries of the latest enrichment runs in memory, newest last, for diagnostics.
/// </summary>
public static class EnrichmentTelemetry
{
    private const int MaxRuns = 50;
    private static readonly ConcurrentQueue<EnrichmentRunSummary> Runs = new();

    public static IReadOnlyList<EnrichmentRunSummary> RecentRuns => Runs.ToArray();

    public static void RecordRunSummary(
        int trackId, string trackTitle, int enrichedCount, int attemptedSourceCount, TimeSpan duration, string outcome)
    {
        Runs.Enqueue(new EnrichmentRunSummary(
            DateTime.UtcNow, trackId, trackTitle, enrichedCount, attemptedSourceCount, duration.TotalMilliseconds, outcome));
        while (Runs.Count > MaxRuns && Runs.TryDequeue(out _))
        {
        }
    }
}
