using System.Globalization;
using PelvaZo.Remote.Server.Internal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Remote.Server.Hub;

/// <summary>
/// The SignalR hub at /hub/v1. Clients only listen: the server pushes the <see
/// cref="PelvaZo.Remote.Contracts.HubMethods"/> events. Each connection is registered under its
/// device token so a revoke can close it.
/// </summary>
[Authorize]
public sealed class PelvaZoHub(IHubConnectionRegistry registry, RemoteServerMetrics metrics, ILogger<PelvaZoHub> logger)
    : Microsoft.AspNetCore.SignalR.Hub
{
    public override async Task OnConnectedAsync()
    {
        var tokenId = int.Parse(Context.User!.FindFirst(BearerTokenAuthenticationHandler.TokenIdClaim)!.Value, CultureInfo.InvariantCulture);
        registry.Register(Context.ConnectionId, tokenId, Context.Abort);
        metrics.HubConnected();
        RemoteServerLog.HubConnected(logger, Context.ConnectionId, tokenId);
        await base.OnConnectedAsync().ConfigureAwait(false);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        registry.Unregister(Context.ConnectionId);
        metrics.HubDisconnected();
        RemoteServerLog.HubDisconnected(logger, Context.ConnectionId);
        await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
    }
}
