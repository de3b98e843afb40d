/*
 * Wraps an existing WebSocket so that its lifetime follows a connectivity operation scope.
 * Cancelling the scope's token aborts the inner socket. Receive and send run under a token linked
 * to both the caller's token and the scope's token. Properties, Abort and the close calls pass
 * straight through, and Dispose releases the registration, the inner socket, the scope and the
 * optional generation cancellation once.
 */
using System.Net.WebSockets;

namespace PelvaZo.Remote.Client;

internal sealed class ConnectivityWebSocket
    : WebSocket
{
    private readonly WebSocket _inner;
    private readonly ConnectivityOperationScope _operation;
    private readonly CancellationTokenRegistration _abort;
    private readonly IDisposable? _generationCancellation;
    private int _disposed;

    public ConnectivityWebSocket(
        WebSocket inner,
        ConnectivityOperationScope operation,
        IDisposable? generationCancellation = null)
    {
        _inner = inner;
        _operation = operation;
        _generationCancellation = generationCancellation;
        // Registering Abort lets cancellation of the scope tear down the inner socket even when no
        // send or receive is pending. The registration is kept so Dispose can remove it.
        _abort = operation.Token.Register(inner.Abort);
    }

    public override WebSocketCloseStatus? CloseStatus => _inner.CloseStatus;

    public override string? CloseStatusDescription => _inner.CloseStatusDescription;

    public override WebSocketState State => _inner.State;

    public override string? SubProtocol => _inner.SubProtocol;

    public override void Abort()
    {
        _inner.Abort();
    }

    public override void Dispose()
    {
        // Only the first caller sees 0, so concurrent or repeated Dispose calls release the
        // resources once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The callback is removed before the inner socket is disposed, so later scope cancellation
        // no longer reaches it.
        _abort.Dispose();
        _inner.Dispose();
        _operation.Dispose();
        _generationCancellation?.Dispose();
    }

    public override Task CloseAsync(
        WebSocketCloseStatus closeStatus,
        string? statusDescription,
        CancellationToken cancellationToken)
    {
        return _inner.CloseAsync(
            closeStatus,
            statusDescription,
            cancellationToken);
    }

    public override Task CloseOutputAsync(
        WebSocketCloseStatus closeStatus,
        string? statusDescription,
        CancellationToken cancellationToken)
    {
        return _inner.CloseOutputAsync(
            closeStatus,
            statusDescription,
            cancellationToken);
    }

    public override async Task<WebSocketReceiveResult> ReceiveAsync(
        ArraySegment<byte> buffer,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Both checks run before the linked source is created, so an unavailable scope fails
        // without starting a receive.
        _operation.ThrowIfUnavailable();

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _operation.Token);
        try
        {
            var result = await _inner
                .ReceiveAsync(buffer, linked.Token)
                .ConfigureAwait(false);
            // These checks are repeated after completion so a receive that finishes as
            // cancellation arrives reports that state instead of returning data.
            cancellationToken.ThrowIfCancellationRequested();
            _operation.ThrowIfUnavailable();
            return result;
        }
        catch
        {
            // A failure caused by the caller's cancellation or the scope becomes the caller's
            // cancellation or ThrowIfUnavailable's exception. Otherwise the original exception is
            // rethrown.
            cancellationToken.ThrowIfCancellationRequested();
            _operation.ThrowIfUnavailable();
            throw;
        }
    }

    public override async Task SendAsync(
        ArraySegment<byte> buffer,
        WebSocketMessageType messageType,
        bool endOfMessage,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _operation.ThrowIfUnavailable();

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _operation.Token);
        try
        {
            await _inner
                .SendAsync(buffer, messageType, endOfMessage, linked.Token)
                .ConfigureAwait(false);
            // As in ReceiveAsync, a send that completes while cancellation arrives still raises
            // the cancellation or scope state.
            cancellationToken.ThrowIfCancellationRequested();
            _operation.ThrowIfUnavailable();
        }
        catch
        {
            cancellationToken.ThrowIfCancellationRequested();
            _operation.ThrowIfUnavailable();
            throw;
        }
    }
}
