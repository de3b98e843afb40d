/*
 * Immutable records that make up a diagnostics snapshot: per-client retry, rate-limit and
 * circuit-open counters with wait and execution timings in milliseconds, per-source success,
 * no-result and failure counts with timings, and recent run summaries, stamped with a UTC time.
 */
namespace PelvaZo.Domain.Models;

public sealed record EnrichmentDiagnosticsSnapshot(
    DateTime GeneratedAtUtc,
    IReadOnlyList<EnrichmentClientDiagnostics> Clients,
    IReadOnlyList<EnrichmentSourceDiagnostics> Sources,
    IReadOnlyList<EnrichmentRunSummary> RecentRuns);

public sealed record EnrichmentClientDiagnostics(
    string ClientName,
    long RetryCount,
    long TooManyRequestsCount,
    long CircuitOpenCount,
    double AverageWaitMs,
    double MaxWaitMs,
    double AverageExecutionMs,
    double MaxExecutionMs);

public sealed record EnrichmentSourceDiagnostics(
    string SourceName,
    long SuccessCount,
    long NoResultCount,
    long FailureCount,
    double AverageExecutionMs,
    double MaxExecutionMs);
