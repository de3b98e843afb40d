using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// The enrichment diagnostics: the API clients' and sources' timings and the recent runs that
/// <see cref="EnrichmentTelemetry"/> keeps, and per source what its recorded attempts
/// (TrackEnricherAttempts, one row per track and source) came to: a proposal stored for the track
/// (success), none (no result, also when the source reported the track unknown), or an error.
/// </summary>
public sealed class EnrichmentDiagnosticsService(IDbContextFactory<PelvaZoDbContext> db) : IEnrichmentDiagnosticsService
{
    public EnrichmentDiagnosticsSnapshot GetSnapshot()
    {
        using var context = db.CreateDbContext();
        var attempts = context.TrackEnricherAttempts.AsNoTracking()
            .Select(a => new
            {
                a.SourceName,
                Failed = a.LastError != null,
                Stored = context.TrackMetadataEnrichments.Any(e => e.TrackId == a.TrackId && e.Source == a.SourceName),
            })
            .ToList();
        var sources = attempts.Select(a => a.SourceName).Concat(EnrichmentTelemetry.SourceNames)
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)
            .Select(name =>
            {
                var rows = attempts.Where(a => string.Equals(a.SourceName, name, StringComparison.OrdinalIgnoreCase)).ToList();
                var (averageMs, maxMs) = EnrichmentTelemetry.SourceTiming(name);
                return new EnrichmentSourceDiagnostics(name, rows.Count(r => !r.Failed && r.Stored),
                    rows.Count(r => !r.Failed && !r.Stored), rows.Count(r => r.Failed), averageMs, maxMs);
            })
            .ToList();
        return new EnrichmentDiagnosticsSnapshot(DateTime.UtcNow, EnrichmentTelemetry.ClientDiagnostics, sources, EnrichmentTelemetry.RecentRuns);
    }
}
