/*
 * Wraps a remote client hub session and keeps every payload it raises, for tests to await.
 * StartAsync puts the given fingerprint in an in-memory pin store, keyed by the endpoint's host
 * and port. It builds the session with a pinning handler over that store and starts it. The
 * constructor attaches one handler to all seven session events before the session starts, so no
 * event is missed. NextAsync polls the shared list and removes what it returns.
 */
using PelvaZo.Remote.Client;

namespace PelvaZo.Tests.RemoteServer.Queue;

/// <summary>A hub session of the remote client (002), pinned to the server's certificate, that keeps the events it hears.</summary>
public sealed class HubListener : IAsyncDisposable
{
    /// <summary>
    /// Written from session callbacks and read by NextAsync, so every access takes the lock.
    /// </summary>
    private readonly List<object> _events = new();

    private HubListener(RemoteHubSession session)
    {
        Session = session;
        session.SessionChanged += Add;
        session.PlaylistChanged += Add;
        session.PlaybackMoved += Add;
        session.PlaybackChanged += Add;
        session.PairingRotated += Add;
        session.Revoked += Add;
        session.LibraryScanProgress += Add;
    }

    public RemoteHubSession Session { get; }

    public static async Task<HubListener> StartAsync(Uri endpoint, string token, string fingerprint)
    {
        var pins = new MemoryPinStore();
        await pins.SetAsync($"{endpoint.Host}:{endpoint.Port}", fingerprint);
        var listener = new HubListener(RemoteHubSession.Build(endpoint, token, pins,
            httpMessageHandlerFactory: () => new CertificatePinningHandler(pins, new SocketsHttpHandler())));
        await listener.Session.StartAsync();
        return listener;
    }

    private void Add(object payload)
    {
        lock (_events) _events.Add(payload);
    }

    /// <summary>Takes the first event of type <typeparamref name="T"/> that matches, waiting up to 20 s.</summary>
    public async Task<T> NextAsync<T>(Func<T, bool>? match = null)
    {
        for (var waited = 0; waited < 20_000; waited += 50)
        {
            lock (_events)
            {
                // Takes the oldest stored event of type T that passes the match, or that has any
                // value when no match is given. Removing it lets the next call find a later one.
                if (_events.OfType<T>().FirstOrDefault(e => match?.Invoke(e) ?? true) is { } found)
                {
                    _events.Remove(found);
                    return found;
                }
            }

            // The wait happens outside the lock so session callbacks can add events meanwhile.
            await Task.Delay(50);
        }

        // The message lists every payload still unclaimed, using each one's ToString.
        lock (_events) throw new TimeoutException($"No {typeof(T).Name} arrived; heard {string.Join(", ", _events)}.");
    }

    public ValueTask DisposeAsync() => Session.DisposeAsync();

    private sealed class MemoryPinStore : IPinnedCertStore
    {
        private readonly Dictionary<string, string> _pins = new();

        public ValueTask<string?> TryGetAsync(string host, CancellationToken ct = default)
        {
            lock (_pins) return ValueTask.FromResult(_pins.GetValueOrDefault(host));
        }

        public ValueTask SetAsync(string host, string fingerprint, CancellationToken ct = default)
        {
            lock (_pins) _pins[host] = fingerprint;
            return ValueTask.CompletedTask;
        }

        public ValueTask RemoveAsync(string host, CancellationToken ct = default)
        {
            lock (_pins) _pins.Remove(host);
            return ValueTask.CompletedTask;
        }
    }
}
