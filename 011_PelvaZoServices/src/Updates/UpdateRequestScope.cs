/*
 * Turns the device going effectively offline into cancellation of one update request. A linked
 * source joins the caller's token; the connectivity event cancels it, and the current state is
 * also polled, because the event reports only changes.
 */
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Services.Updates;

internal sealed class UpdateRequestScope : IDisposable
{
    private readonly IConnectivityService _connectivity;
    private readonly CancellationTokenSource _cancellation;
    private readonly object _gate = new();
    private bool _disposed;
    private int _wentOffline;

    public bool WentOffline => Volatile.Read(ref _wentOffline) != 0;

    public CancellationToken Token => _cancellation.Token;

    public UpdateRequestScope(
        IConnectivityService connectivity,
        CancellationToken cancellationToken)
    {
        _connectivity = connectivity;
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        connectivity.EffectiveConnectivityChanged += OnConnectivityChanged;

        // The event fires only on transitions, so a scope created while offline must cancel itself
        // at once.
        if (!connectivity.IsEffectivelyOnline)
        {
            OnConnectivityChanged(false);
        }
    }

    public void ThrowIfCancellationRequested()
    {
        if (!_connectivity.IsEffectivelyOnline)
        {
            OnConnectivityChanged(false);
        }

        Token.ThrowIfCancellationRequested();
    }

    public void CancelAfter(TimeSpan timeout) => _cancellation.CancelAfter(timeout);

    public void Dispose()
    {
        _connectivity.EffectiveConnectivityChanged -= OnConnectivityChanged;
        // Cancellation and disposal share the lock, so an event raised during Dispose cannot
        // cancel an already disposed source.
        lock (_gate)
        {
            _disposed = true;
            _cancellation.Dispose();
        }
    }

    private void OnConnectivityChanged(bool online)
    {
        if (online)
        {
            return;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // The flag is written before Cancel, so code that observes the cancelled token also
            // sees WentOffline as true.
            Volatile.Write(ref _wentOffline, 1);
            _cancellation.Cancel();
        }
    }
}
