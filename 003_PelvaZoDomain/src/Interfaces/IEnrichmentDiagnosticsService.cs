/*
 * Contract for reading a snapshot of enrichment diagnostics synchronously.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IEnrichmentDiagnosticsService
{
    EnrichmentDiagnosticsSnapshot GetSnapshot();
}
