using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Remote.Client;

/// <summary>
/// Ties one network operation to the connectivity service: going offline cancels Token, and
/// ThrowIfUnavailable then reports the loss as an <see cref="OfflineOperationException"/>.
/// </summary>
public sealed class ConnectivityOperationScope : IDisposable
{
    private readonly IConnectivityService _connectivity;
    private readonly CancellationTokenSource _cancellation;
    private readonly object _gate = new();
    private bool _disposed;
    private int _wentOffline;

    public ConnectivityOperationScope(IConnectivityService connectivity, CancellationToken cancellationToken)
    {
        _connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Token = _cancellation.Token;
        connectivity.EffectiveConnectivityChanged += OnConnectivityChanged;
        // The event only reports changes, so a device that is already offline cancels at once.
        if (!connectivity.IsEffectivelyOnline)
            OnConnectivityChanged(false);
    }

    /// <summary>Kept apart from the source so it can still be read after Dispose.</summary>
    public CancellationToken Token { get; }

    /// <summary>
    /// Throws OfflineOperationException once connectivity is lost, and OperationCanceledException
    /// when the token was cancelled otherwise.
    /// </summary>
    public void ThrowIfUnavailable()
    {
        // Polls the service too, so an offline state whose event was missed still counts.
        if (Volatile.Read(ref _wentOffline) != 0 || !_connectivity.IsEffectivelyOnline)
            throw new OfflineOperationException(Token);
        Token.ThrowIfCancellationRequested();
    }

    public void Dispose()
    {
        _connectivity.EffectiveConnectivityChanged -= OnConnectivityChanged;
        // Under the gate, so a late handler can never cancel a disposed source.
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _cancellation.Dispose();
        }
    }

    private void OnConnectivityChanged(bool online)
    {
        if (online)
            return;
        lock (_gate)
        {
            if (_disposed)
                return;
            Volatile.Write(ref _wentOffline, 1);
            _cancellation.Cancel();
        }
    }
}
