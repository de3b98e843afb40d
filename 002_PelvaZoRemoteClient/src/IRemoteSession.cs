/*
 * Defines the client's view of a paired server connection. An enum gives coarse connection states.
 * The session interface exposes the endpoint, the server name, the SignalR hub state and a revoked
 * flag. It raises one event per kind of server push, plus hub-state changes. It is driven by start
 * and stop calls and is disposed asynchronously.
 */
using PelvaZo.Remote.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace PelvaZo.Remote.Client;

public enum RemoteConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Reconnecting = 3,
    Revoked = 4
}

public interface IRemoteSession : IAsyncDisposable
{
    Uri Endpoint { get; }
    string ServerName { get; }
    HubConnectionState HubState { get; }
    bool IsRevoked { get; }

    event Action<TrackChangedDto>? TrackChanged;
    event Action<LibraryScanProgressDto>? LibraryScanProgress;
    event Action<PlaylistChangedDto>? PlaylistChanged;
    event Action<PlaybackMovedDto>? PlaybackMoved;
    event Action<SessionChangedDto>? SessionChanged;
    event Action<HostPlaybackSnapshotDto>? PlaybackChanged;
    event Action<PairingRotatedDto>? PairingRotated;
    event Action<RevokedDto>? Revoked;
    event Action<HubConnectionState>? HubStateChanged;

    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
}
