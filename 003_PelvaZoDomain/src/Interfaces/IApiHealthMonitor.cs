/*
 * Contract for tracking named external sources: marking one down with an error message, marking it
 * back up, and asking whether it is enabled.
 */
namespace PelvaZo.Domain.Interfaces;

public interface IApiHealthMonitor
{
    Task MarkSourceDownAsync(string sourceName, string errorMessage, CancellationToken cancellationToken = default);
    Task MarkSourceUpAsync(string sourceName, CancellationToken cancellationToken = default);
    Task<bool> IsSourceEnabledAsync(string sourceName, CancellationToken cancellationToken = default);
}
