using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Remote.Client;

/// <summary>
/// Refuses requests while offline and cancels those in flight when connectivity is lost; the
/// loss then surfaces as an <see cref="OfflineOperationException"/>.
/// </summary>
public sealed class ConnectivityHttpHandler : DelegatingHandler
{
    private readonly IConnectivityService _connectivity;

    public ConnectivityHttpHandler(IConnectivityService connectivity)
    {
        _connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var operation = new ConnectivityOperationScope(_connectivity, cancellationToken);
        operation.ThrowIfUnavailable();
        try
        {
            return await base.SendAsync(request, operation.Token).ConfigureAwait(false);
        }
        catch
        {
            // A failure caused by the caller's cancel or by going offline is reported as that.
            cancellationToken.ThrowIfCancellationRequested();
            operation.ThrowIfUnavailable();
            throw;
        }
    }
}
