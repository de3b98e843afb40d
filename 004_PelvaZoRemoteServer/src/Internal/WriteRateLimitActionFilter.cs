/*
 * Throttles state-changing MVC actions per client. Safe methods pass straight through. Other
 * requests take a slot from a sliding-window limiter keyed by token id or IP. A refusal
 * short-circuits the action with a 429 problem response and records a metric and a log entry. The
 * limiter keeps a timestamp queue for each key and guards it with a per-key lock.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// Write throttle. Keyed by the authenticated PelvaZo token id
/// (or by remote IP when no principal is attached). Writes above the
/// limiter's allowance per window per key get 429; GET, HEAD and OPTIONS pass.
/// </summary>
internal sealed class WriteRateLimitActionFilter : IAsyncActionFilter
{
    private readonly WriteRateLimiter _limiter;
    private readonly RemoteServerMetrics _metrics;
    private readonly ILoggerFactory _loggerFactory;

    public WriteRateLimitActionFilter(
        WriteRateLimiter limiter,
        RemoteServerMetrics metrics,
        ILoggerFactory loggerFactory)
    {
        _limiter = limiter;
        _metrics = metrics;
        _loggerFactory = loggerFactory;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var http = context.HttpContext;
        // Reads pass through the limiter-free branch and consume no slots.
        if (HttpMethods.IsGet(http.Request.Method) ||
            HttpMethods.IsHead(http.Request.Method) ||
            HttpMethods.IsOptions(http.Request.Method))
        {
            await next();
            return;
        }

        var key = ResolveKey(http);
        if (_limiter.TryAcquire(key))
        {
            await next();
            return;
        }

        // Setting context.Result without calling next means the action never runs.
        _metrics.WriteRateLimited();
        RemoteServerLog.WriteRateLimited(
            _loggerFactory.CreateLogger("PelvaZo.Remote.Write"),
            key,
            http.Request.Method,
            http.Request.Path);

        var result = new ObjectResult(new ProblemDetails
        {
            Title = "Too many requests",
            Detail = "Write rate limit exceeded. Slow down and retry shortly.",
            Status = StatusCodes.Status429TooManyRequests,
            Type = "rate-limited",
        })
        {
            StatusCode = StatusCodes.Status429TooManyRequests,
        };
        result.ContentTypes.Add("application/problem+json");
        context.Result = result;
    }

    private static string ResolveKey(HttpContext context)
    {
        // An empty claim value falls back to the IP key, like a missing claim.
        var tokenId = context.User.FindFirst("pelvazo:token-id")?.Value;
        if (!string.IsNullOrEmpty(tokenId))
        {
            return "token:" + tokenId;
        }

        // Clients with no known remote address all share the single "ip:unknown" allowance.
        return "ip:" + (context.Connection.RemoteIpAddress?.ToString() ?? "unknown");
    }
}

/// <summary>
/// Simple in-memory sliding-window rate limiter: at most a configured number
/// of acquisitions per configured window, tracked separately for each key.
/// </summary>
internal sealed class WriteRateLimiter
{
    private sealed class State
    {
        public readonly object Lock = new();
        public readonly Queue<DateTimeOffset> Timestamps = new();
    }

    private readonly int _max;
    private readonly TimeSpan _window;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, State> _byKey = new();

    public WriteRateLimiter(int max, TimeSpan window)
    {
        _max = max;
        _window = window;
    }

    public bool TryAcquire(string key)
    {
        // Each key gets its own State, so the lock serializes only requests with the same key.
        var state = _byKey.GetOrAdd(key, _ => new State());
        lock (state.Lock)
        {
            var cutoff = DateTimeOffset.UtcNow - _window;
            // Example with max 3 and a 10 s window: stamps at 0, 4 and 8 s refuse a request at 9
            // s; at 11 s the 0 s stamp falls before the 1 s cutoff and is dropped, leaving 2, so
            // the request is admitted.
            while (state.Timestamps.TryPeek(out var oldest) && oldest < cutoff)
            {
                state.Timestamps.Dequeue();
            }

            // Refused attempts are not enqueued, so retrying while blocked does not extend the
            // block.
            if (state.Timestamps.Count >= _max)
            {
                return false;
            }

            state.Timestamps.Enqueue(DateTimeOffset.UtcNow);
            return true;
        }
    }

    /// <summary>
    /// Forgets the key's history, giving it a full allowance on its next request.
    /// </summary>
    public void Reset(string key) => _byKey.TryRemove(key, out _);
}
