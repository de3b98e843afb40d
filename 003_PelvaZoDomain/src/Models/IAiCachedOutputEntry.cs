/*
 * Shape shared by cached AI outputs: provider, input snapshot hash, and timestamps.
 */
namespace PelvaZo.Domain.Models;

public interface IAiCachedOutputEntry
{
    string ProviderName { get; set; }
    string InputSnapshotHash { get; set; }
    DateTime GeneratedAt { get; set; }
    DateTime UpdatedAt { get; set; }
}
