/*
 * Immutable per-track enrichment result holding the enriched source count and the deferred source
 * names.
 */
using System.Collections.Generic;

namespace PelvaZo.Domain.Interfaces;

public readonly record struct TrackEnrichmentExecutionOutcome(
    int TrackId,
    int EnrichedSourceCount,
    IReadOnlyList<string> DeferredSourceNames);
