/*
 * Result of committing a navigation: applied, already applied, or reconcile required.
 */
namespace PelvaZo.Domain.Models;

public enum NavigationCommitResult
{
    Applied,
    AlreadyApplied,
    ReconcileRequired
}
