using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Events;

/// <summary>
/// F-014: synchronous in-process pub/sub. Subscribers run inline on Publish (fire-and-forget;
/// handlers swallowed so a misbehaving subscriber can't break the publisher). The newest event of
/// each type is kept, and a new subscriber receives it on Subscribe.
/// </summary>
public sealed class InMemoryDomainEventBus(ILogger<InMemoryDomainEventBus> logger) : IDomainEventBus
{
    private readonly ILogger<InMemoryDomainEventBus> _logger = logger;
    private readonly ConcurrentDictionary<Type, List<object>> _subscribers = new();
    private readonly ConcurrentDictionary<Type, object?> _latest = new();

    public void Publish<T>(T @event)
    {
        _latest[typeof(T)] = @event;
        // No subscriber has ever registered for this exact event type; lookup is by typeof(T), so
        // subscribers of a base type or interface are not reached.
        if (!_subscribers.TryGetValue(typeof(T), out var list))
        {
            return;
        }

        List<object> snapshot;
        lock (list)
        {
            // Lists are never removed from the dictionary, so an emptied list stays here after its
            // last unsubscribe.
            if (list.Count == 0)
            {
                return;
            }

            // Handlers run on a copy taken under the lock, so a handler that subscribes or
            // disposes during Publish cannot change the list being iterated.
            snapshot = new List<object>(list);
        }

        foreach (var h in snapshot)
        {
            // The handler returns a Task; we don't await on the publisher path (fire-and-forget), but
            // each call goes through a wrapper so a fault on a subscriber is logged instead of vanishing.
            this.RunHandlerAsync<T>((Func<T, CancellationToken, Task>)h, @event);
        }
    }

    private async Task RunHandlerAsync<T>(Func<T, CancellationToken, Task> handler, T @event)
    {
        try
        {
            await handler(@event, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only faults seen when the handler's task is awaited end up here; nothing is rethrown
            // to the publisher.
            _logger.LogWarning(ex, "Domain event handler for {EventType} threw; swallowing.", typeof(T).Name);
        }
    }

    public IDisposable Subscribe<T>(Func<T, CancellationToken, Task> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // GetOrAdd may run the factory twice under contention, but only one list is stored and
        // returned to every caller.
        var list = _subscribers.GetOrAdd(typeof(T), _ => new List<object>());
        lock (list)
        {
            list.Add(handler);
        }

        if (_latest.TryGetValue(typeof(T), out var latest))
        {
            this.RunHandlerAsync(handler, (T)latest!);
        }

        return new Unsubscriber(list, handler);
    }

    private sealed class Unsubscriber : IDisposable
    {
        private readonly List<object> _list;
        private readonly object _handler;
        private int _disposed;
        public Unsubscriber(List<object> list, object handler) { _list = list; _handler = handler; }
        public void Dispose()
        {
            // Disposing twice does nothing, so a second Dispose cannot remove an equal handler
            // added by another subscription.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            lock (_list)
            {
                _list.Remove(_handler);
            }
        }
    }
}
