using System;
using System.Collections.Generic;

namespace PelvaZo.Remote.Server.Hub;

/// <summary>
/// Live audio-relay connections by token, so a revoke can abort the ones that
/// validated it before they expire on their own. Keyed by connection id
/// rather than holding the HubCallerContext: that context is one per connection
/// and owns the full HttpContext, so it must not be kept past the connection.
/// </summary>
public interface IHubConnectionRegistry
{
    /// <summary><paramref name="abort"/> is the owning transport's own
    /// cancellation source -- not the hub method's cancellation token, which
    /// also carries frame timeouts and ordinary client cancellations. It must
    /// stay valid for the whole connection.</summary>
    void Register(string connectionId, int tokenId, Action abort);

    /// <summary>
    /// Called when the connection ends so the registry no longer holds its abort action.
    /// </summary>
    void Unregister(string connectionId);

    /// <summary>Returns how many connections were aborted.</summary>
    int AbortConnectionsForToken(int tokenId);

    /// <summary>
    /// Lists the connection ids currently registered for this token.
    /// </summary>
    IReadOnlyList<string> GetConnectionsForToken(int tokenId);

    /// <summary>
    /// Number of connections registered and not yet unregistered.
    /// </summary>
    int ActiveConnectionCount { get; }
}
