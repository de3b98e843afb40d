/*
 * Builds review advice for one pending enrichment, using related pending enrichments as context.
 */
using System.Collections.Generic;
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IEnrichmentReviewAssistanceService
{
    EnrichmentReviewAdvice BuildAdvice(
        PendingEnrichmentDto pendingEnrichment,
        IReadOnlyList<PendingEnrichmentDto> relatedPendingEnrichments);
}
