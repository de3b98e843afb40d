namespace PelvaZo.Services.Events;

/// <summary>
/// In-process carrier for domain events. Producers publish background-thread events; consumers
/// subscribe and marshal to their own UI thread.
/// </summary>
/// <remarks>
/// <para>
/// Subscriptions must be disposed — an undisposed Subscribe retains the captured handler lambda (and everything it closes
/// over) in the source's observer list until the source itself is disposed, which for singleton sources means "app lifetime".
/// Use <c>Dispose()</c> (or <c>using</c>) in ViewModel Dispose paths.
/// </para>
/// <para>
/// <b>Replay cache.</b> A new subscriber receives the most recently published event of its type (if any) immediately on
/// subscribe. Without replay, a view that subscribes after an event fired (e.g., user re-visiting a page whose backing
/// cache was invalidated while the page was unloaded) would see stale pre-event cached data via its initial fetch and
/// never authoritatively cleared, because the event that should have evicted the cache had already happened. Replay
/// guarantees late subscribers always reflect the latest state.
/// </para>
/// </remarks>
public interface IDomainEventBus
{
    /// <summary>Publishes an event to all subscribers and latches it for the replay cache (newest value per type).</summary>
    void Publish<T>(T @event);

    /// <summary>
    /// Subscribes a per-event handler. The handler runs on whichever thread <typeparamref name="T"/> was published from
    /// (typically a background HTTP / scan worker), so handlers must marshal UI work themselves.
    /// </summary>
    IDisposable Subscribe<T>(Func<T, CancellationToken, Task> handler);
}
