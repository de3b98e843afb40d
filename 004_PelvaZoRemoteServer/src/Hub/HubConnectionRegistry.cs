/*
 * Maps each hub connection id to the token it authenticated with and a callback that aborts it; a
 * concurrent dictionary lets connects, disconnects and revokes run on different threads.
 */
using System.Collections.Concurrent;

namespace PelvaZo.Remote.Server.Hub;

/// <summary>In-memory <see cref="IHubConnectionRegistry"/> for one running server.</summary>
internal sealed class HubConnectionRegistry : IHubConnectionRegistry
{
    private readonly ConcurrentDictionary<string, (int TokenId, Action Abort)> _connections = new(StringComparer.Ordinal);

    /// <summary>
    /// A repeated connection id overwrites the earlier entry.
    /// </summary>
    public void Register(string connectionId, int tokenId, Action abort) => _connections[connectionId] = (tokenId, abort);

    public void Unregister(string connectionId) => _connections.TryRemove(connectionId, out _);

    public int AbortConnectionsForToken(int tokenId)
    {
        var aborted = 0;
        foreach (var (id, entry) in _connections)
        {
            // Aborting only after a successful TryRemove means a connection already unregistered,
            // or removed by a concurrent call, is neither aborted nor counted twice.
            if (entry.TokenId != tokenId || !_connections.TryRemove(id, out _)) continue;
            entry.Abort();
            aborted++;
        }

        return aborted;
    }

    public IReadOnlyList<string> GetConnectionsForToken(int tokenId)
        => _connections.Where(entry => entry.Value.TokenId == tokenId).Select(entry => entry.Key).ToList();

    public int ActiveConnectionCount => _connections.Count;
}
