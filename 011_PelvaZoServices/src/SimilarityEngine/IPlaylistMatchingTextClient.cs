namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Transport that performs model calls for playlist matching. Errors propagate to the caller.
/// </summary>
public interface IPlaylistMatchingTextClient
{
    /// <summary>
    /// The review flag selects which model role the call serves; errors propagate uncaught.
    /// </summary>
    Task<string> CompleteAsync(string prompt, bool review, CancellationToken cancellationToken = default);
}
