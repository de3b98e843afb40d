/*
 * Start outcome for pending enrichment auto-accept: started, nothing pending, or running.
 */
namespace PelvaZo.Domain.Interfaces;

public enum PendingEnrichmentAutoAcceptStartStatus
{
    Started,
    NoPendingItems,
    AlreadyRunning
}
