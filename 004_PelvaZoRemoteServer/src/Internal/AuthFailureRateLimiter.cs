using System.Collections.Concurrent;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// Tiny per-IP sliding-window counter of authentication failures. Thread-safe.
/// </summary>
internal sealed class AuthFailureRateLimiter
{
    /// <summary>
    /// Cap on distinct IPs held. A new IP arriving at the cap triggers Evict.
    /// </summary>
    internal const int MaxTrackedIps = 4096;

    private readonly int _max;
    private readonly TimeSpan _window;
    private readonly ConcurrentDictionary<string, State> _byIp = new();

    public AuthFailureRateLimiter(int max, TimeSpan window)
    {
        _max = max;
        _window = window;
    }

    public bool IsBlocked(string ip)
    {
        if (!_byIp.TryGetValue(ip, out var state))
        {
            return false;
        }

        Prune(state);
        // Blocked once in-window failures reach _max. With max 5, the fifth failure blocks further
        // attempts until the oldest ages out.
        return state.Count >= _max;
    }

    public void RecordFailure(string ip)
    {
        // The check and the add are separate steps, so under concurrency the map can briefly go
        // past the cap.
        if (!_byIp.ContainsKey(ip) && _byIp.Count >= MaxTrackedIps)
        {
            Evict();
        }

        var state = _byIp.GetOrAdd(ip, _ => new State());
        lock (state.Lock)
        {
            Prune(state);
            // Timestamps are appended in time order, so Prune only needs to drop from the head.
            state.Timestamps.Enqueue(DateTimeOffset.UtcNow);
        }
    }

    public void Reset(string ip)
    {
        // Removes the whole entry, clearing every recorded failure for that IP.
        _byIp.TryRemove(ip, out _);
    }

    /// <summary>Test seam: total failures currently in any window across all IPs.</summary>
    public int RecentFailureCount
    {
        get
        {
            var sum = 0;
            foreach (var kv in _byIp)
            {
                Prune(kv.Value);
                sum += kv.Value.Count;
            }
            return sum;
        }
    }

    /// <summary>
    /// Removes entries whose failures have all aged out of the window, and if the map
    /// is still over capacity, the 512 entries with the oldest last failure. O(n log n).
    /// Only invoked on the cold path (a brand-new key arriving at a full map), so the
    /// worst case is a handful of attackers re-triggering an O(4096 log 4096) rebuild,
    /// not a per-request cost.
    /// </summary>
    private void Evict()
    {
        // Pass 1: drop anything that has fully pruned to empty.
        foreach (var kv in _byIp)
        {
            Prune(kv.Value);
            if (kv.Value.Count == 0)
            {
                _byIp.TryRemove(kv.Key, out _);
            }
        }

        if (_byIp.Count < MaxTrackedIps)
        {
            return;
        }

        // Sorted by ascending LastFailure, so entries that went empty (MinValue) are evicted
        // first.
        foreach (var key in _byIp.OrderBy(kv => kv.Value.LastFailure).Take(512).Select(kv => kv.Key).ToArray())
        {
            _byIp.TryRemove(key, out _);
        }
    }

    private void Prune(State s)
    {
        lock (s.Lock)
        {
            var cutoff = DateTimeOffset.UtcNow - _window;
            while (s.Timestamps.TryPeek(out var t) && t < cutoff)
            {
                s.Timestamps.Dequeue();
            }
        }
    }

    private sealed class State
    {
        public readonly object Lock = new();
        public readonly Queue<DateTimeOffset> Timestamps = new();

        /// <summary>Most recent recorded failure, or MinValue when empty. Used to LRU-evict idle IPs.</summary>
        public DateTimeOffset LastFailure
        {
            get { lock (Lock) { return Timestamps.Count == 0 ? DateTimeOffset.MinValue : Timestamps.Last(); } }
        }

        public int Count { get { lock (Lock) { return Timestamps.Count; } } }
    }
}
