/*
 * Immutable value records that report how a pending-enrichment auto-accept run started and how
 * many items it accepted or failed.
 */
namespace PelvaZo.Domain.Interfaces;

public readonly record struct PendingEnrichmentAutoAcceptStartResult(
    PendingEnrichmentAutoAcceptStartStatus Status,
    int PendingItemCount);

public readonly record struct PendingEnrichmentAutoAcceptCompleted(
    int TotalCount,
    int AcceptedCount,
    int FailedCount);
