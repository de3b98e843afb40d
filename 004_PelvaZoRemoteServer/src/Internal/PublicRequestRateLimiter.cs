/*
 * Applies fixed one-minute-window rate limits, kept separately per IP address and per device id,
 * each allowing 600 requests per window. Each key has a Window recording when its minute began and
 * how many requests it admitted. Each WindowSet has its own lock, so IP checks and device checks
 * don't block each other. The number of tracked keys per set is capped by evicting entries when a
 * new key arrives at a full set.
 */
namespace PelvaZo.Remote.Server.Internal;

internal sealed class PublicRequestRateLimiter
{
    internal const int IpRequestsPerMinute = 600;
    internal const int DeviceRequestsPerMinute = 600;
    internal const int MaxTrackedKeys = 4096;

    private readonly TimeProvider _clock;
    private readonly WindowSet _ips = new();
    private readonly WindowSet _devices = new();

    public PublicRequestRateLimiter(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    public bool TryAcquireIp(string ip) => TryAcquire(_ips, ip, IpRequestsPerMinute);

    public bool TryAcquireDevice(string deviceId) =>
        TryAcquire(_devices, deviceId, DeviceRequestsPerMinute);

    private bool TryAcquire(WindowSet set, string key, int limit)
    {
        lock (set.Gate)
        {
            var now = _clock.GetUtcNow();
            if (!set.Windows.TryGetValue(key, out var window))
            {
                // Eviction runs only when an unseen key arrives at a full set; requests for known
                // keys never trigger it.
                if (set.Windows.Count >= MaxTrackedKeys)
                    Evict(set, now);
                window = new Window(now);
                set.Windows.Add(key, window);
            }

            // Windows reset lazily on the next request: e.g. 600 requests admitted between 0s and
            // 59s, a 601st at 59s is refused, and a request at 60s starts a new window with count
            // 0 and is admitted.
            if (now - window.Start >= TimeSpan.FromMinutes(1))
            {
                window.Start = now;
                window.Count = 0;
            }

            if (window.Count >= limit)
                return false;

            window.Count++;
            return true;
        }
    }

    private static void Evict(WindowSet set, DateTimeOffset now)
    {
        // Prefer dropping entries whose window has expired. Under a flood of
        // distinct keys we still need a hard upper bound, so if too few
        // qualify we evict the oldest entries rather than growing unbounded.
        foreach (var key in set.Windows
            .Where(entry => now - entry.Value.Start >= TimeSpan.FromMinutes(1))
            .Select(entry => entry.Key)
            .ToArray())
        {
            set.Windows.Remove(key);
        }

        // Reached only if expired entries weren't enough: the 512 (4096 / 8) entries with the
        // oldest window start are dropped, so a flood of new keys stays bounded by the cap.
        if (set.Windows.Count < MaxTrackedKeys) return;

        foreach (var key in set.Windows
            .OrderBy(entry => entry.Value.Start)
            .Take(MaxTrackedKeys / 8)
            .Select(entry => entry.Key)
            .ToArray())
        {
            set.Windows.Remove(key);
        }
    }

    private sealed class WindowSet
    {
        public readonly object Gate = new();
        public readonly Dictionary<string, Window> Windows = new(StringComparer.Ordinal);
    }

    private sealed class Window(DateTimeOffset start)
    {
        public DateTimeOffset Start = start;
        public int Count;
    }
}
