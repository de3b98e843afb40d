using System.Collections.Concurrent;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Keeps the summaries of the latest enrichment runs in memory, newest last, for diagnostics,
/// with the timings of the API clients' calls (per rate-limiter resource) and of the sources'
/// runs, and the clients' deferrals, "too many requests" answers and cooldowns since the start.
/// Client and source names match without regard to case ("LastFm" is the source "lastfm").
/// </summary>
public static class EnrichmentTelemetry
{
    private const int MaxRuns = 50;
    private static readonly ConcurrentQueue<EnrichmentRunSummary> Runs = new();
    private static readonly ConcurrentDictionary<string, Counters> Clients = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, Timing> Sources = new(StringComparer.OrdinalIgnoreCase);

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

    /// <summary>A call through the rate limiter: how long it waited for its slot and then ran.</summary>
    public static void RecordClientCall(string client, TimeSpan wait, TimeSpan execution)
    {
        var counters = Clients.GetOrAdd(client, _ => new Counters());
        counters.Wait.Add(wait);
        counters.Execution.Add(execution);
    }

    /// <summary>
    /// A source run that did not happen now: deferred for a later retry because the source rests
    /// (cooldown), or because it answered "too many requests" (429) or "unavailable", which starts
    /// the rest (the source's circuit opens).
    /// </summary>
    public static void RecordDeferral(string source, bool tooManyRequests = false, bool cooldownStarted = false)
    {
        var counters = Clients.GetOrAdd(source, _ => new Counters());
        Interlocked.Increment(ref counters.Retries);
        if (tooManyRequests) Interlocked.Increment(ref counters.TooManyRequests);
        if (cooldownStarted) Interlocked.Increment(ref counters.CircuitOpens);
    }

    public static void RecordSourceRun(string source, TimeSpan elapsed) => Sources.GetOrAdd(source, _ => new Timing()).Add(elapsed);

    public static IReadOnlyList<EnrichmentClientDiagnostics> ClientDiagnostics =>
        Clients.OrderBy(c => c.Key, StringComparer.OrdinalIgnoreCase).Select(c =>
        {
            var (averageWait, maxWait) = c.Value.Wait.Read();
            var (averageExecution, maxExecution) = c.Value.Execution.Read();
            return new EnrichmentClientDiagnostics(c.Key, Interlocked.Read(ref c.Value.Retries), Interlocked.Read(ref c.Value.TooManyRequests),
                Interlocked.Read(ref c.Value.CircuitOpens), averageWait, maxWait, averageExecution, maxExecution);
        }).ToList();

    /// <summary>Average and longest run of a source in milliseconds, zero when it never ran.</summary>
    public static (double AverageMs, double MaxMs) SourceTiming(string source) =>
        Sources.TryGetValue(source, out var timing) ? timing.Read() : (0, 0);

    public static IEnumerable<string> SourceNames => Sources.Keys;

    private sealed class Counters
    {
        public readonly Timing Wait = new(), Execution = new();
        public long Retries, TooManyRequests, CircuitOpens;
    }

    private sealed class Timing
    {
        private long _count;
        private double _totalMs, _maxMs;

        public void Add(TimeSpan elapsed)
        {
            lock (this) { _count++; _totalMs += elapsed.TotalMilliseconds; _maxMs = Math.Max(_maxMs, elapsed.TotalMilliseconds); }
        }

        public (double AverageMs, double MaxMs) Read()
        {
            lock (this) return _count == 0 ? (0, 0) : (_totalMs / _count, _maxMs);
        }
    }
}
