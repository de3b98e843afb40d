/*
 * Wraps a SignalR connection to the host's /hub/v1 hub and turns each named hub message into a
 * typed C# event, posted to a captured SynchronizationContext when there is one and raised inline
 * otherwise. Build wires the connection with a fixed bearer token, certificate-pin checks on the
 * WebSocket path and a capped retry policy, plus, when a connectivity service is given, gated HTTP
 * handlers and a custom WebSocket factory. With a connectivity service, each StartAsync creates a
 * fresh ConnectivityOperationScope whose token, once it fires, stops the hub in the background.
 * The HTTP handler, the socket factory and the retry policy read that scope through the captured
 * session, so the scope from the latest start governs every later request and reconnect. A
 * pairing-rotation message rewrites the stored pin before its event is raised, and a revoke
 * message marks the session terminal and stops the hub.
 */
using System.Net.Http.Json;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace PelvaZo.Remote.Client;

/// <summary>
/// SignalR client session against the Remote host's hub at /hub/v1.
/// Subscribes to <see cref="HostEventHub"/> broadcasts and forwards them
/// as typed C# events that any UI (WPF, MAUI) can adapt to its native
/// UI dispatcher.
///
/// Certificate pinning happens via the
/// <see cref="CertificatePinningHandler"/> installed on the underlying
/// HttpConnection — every WebSocket negotiation passes through the same
/// pinning gate as REST calls, so a swapped cert fails closed.
/// </summary>
public sealed class RemoteHubSession : IRemoteSession, IAsyncDisposable
{
    private readonly HubConnection _hub;
    private readonly IPinnedCertStore _pinStore;
    private readonly IRemoteConnectionStore? _connectionStore;
    /// <summary>
    /// Kept so DisposeAsync can unsubscribe every hub handler registered in the constructor.
    /// </summary>
    private readonly List<IDisposable> _handlerRegistrations = new();
    /// <summary>
    /// Target for event dispatch; when null, events run on whatever thread SignalR delivers them
    /// on.
    /// </summary>
    private readonly SynchronizationContext? _syncContext;
    private readonly PelvaZo.Domain.Interfaces.IConnectivityService? _connectivity;
    /// <summary>
    /// Current connectivity scope, replaced by each StartAsync and null without a connectivity
    /// service; the nested handlers and retry policy read it lazily rather than holding a copy.
    /// </summary>
    private ConnectivityOperationScope? _operation;
    /// <summary>
    /// Registration that stops the hub when the current scope's token fires; disposed before a new
    /// scope is made so an old scope cannot stop a newer start.
    /// </summary>
    private CancellationTokenRegistration _stopOffline;
    /// <summary>
    /// 0 or 1, flipped with Interlocked so disposal runs only once.
    /// </summary>
    private int _disposed;

    private RemoteHubSession(
        HubConnection hub,
        IPinnedCertStore pinStore,
        Uri endpoint,
        string? serverName,
        SynchronizationContext? syncContext,
        IRemoteConnectionStore? connectionStore,
        PelvaZo.Domain.Interfaces.IConnectivityService? connectivity)
    {
        _hub = hub;
        _pinStore = pinStore;
        _connectionStore = connectionStore;
        _syncContext = syncContext;
        _connectivity = connectivity;
        Endpoint = endpoint;
        ServerName = serverName;

        // Lifecycle hooks all just report the new state through HubStateChanged.
        _hub.Closed += OnHubClosedAsync;
        _hub.Reconnecting += OnHubReconnectingAsync;
        _hub.Reconnected += OnHubReconnectedAsync;

        // The string must match the method name the host sends, and the type parameter must match
        // its payload shape, or the message is never delivered.
        _handlerRegistrations.Add(_hub.On<TrackChangedDto>("TrackChanged",
            payload => Raise(TrackChanged, payload)));
        _handlerRegistrations.Add(_hub.On<LibraryScanProgressDto>("LibraryScanProgress",
            payload => Raise(LibraryScanProgress, payload)));
        _handlerRegistrations.Add(_hub.On<PlaylistChangedDto>("PlaylistChanged",
            payload => Raise(PlaylistChanged, payload)));
        _handlerRegistrations.Add(_hub.On<PlaybackMovedDto>("PlaybackMoved",
            payload => Raise(PlaybackMoved, payload)));
        _handlerRegistrations.Add(_hub.On<HostPlaybackSnapshotDto>("PlaybackChanged",
            payload => Raise(PlaybackChanged, payload)));
        _handlerRegistrations.Add(_hub.On<SessionChangedDto>("SessionChanged",
            payload => Raise(SessionChanged, payload)));
        // These two messages have side effects before their events are raised.
        _handlerRegistrations.Add(_hub.On<PairingRotatedDto>("PairingRotated", OnPairingRotatedAsync));
        _handlerRegistrations.Add(_hub.On<RevokedDto>("Revoked", OnRevokedAsync));
    }

    public Uri Endpoint { get; }
    public string? ServerName { get; }

    public HubConnectionState HubState => _hub.State;
    /// <summary>
    /// Set only by OnRevokedAsync and never cleared, so a revoked instance is unusable for
    /// StartAsync.
    /// </summary>
    public bool IsRevoked { get; private set; }

    public event Action<TrackChangedDto>? TrackChanged;
    public event Action<LibraryScanProgressDto>? LibraryScanProgress;
    public event Action<PlaylistChangedDto>? PlaylistChanged;
    public event Action<PlaybackMovedDto>? PlaybackMoved;
    public event Action<SessionChangedDto>? SessionChanged;
    public event Action<HostPlaybackSnapshotDto>? PlaybackChanged;
    public event Action<PairingRotatedDto>? PairingRotated;
    public event Action<RevokedDto>? Revoked;
    public event Action<HubConnectionState>? HubStateChanged;

    public async Task StartAsync(CancellationToken ct = default)
    {
        if (IsRevoked)
            throw new InvalidOperationException("Session is revoked. Build a new session after re-pairing.");
        if (_connectivity is not null)
        {
            // Releasing the previous registration and scope first means a restart after a stop or
            // an offline stop begins from a clean generation.
            _stopOffline.Dispose();
            _operation?.Dispose();
            // The scope outlives the start, so it takes no caller token: only a loss of
            // connectivity fires it, and the hub is then stopped in the background. The callback
            // cannot await the stop.
            _operation = new ConnectivityOperationScope(_connectivity, CancellationToken.None);
            // Fails fast, before any network attempt, when connectivity is already known to be
            // lost.
            _operation.ThrowIfUnavailable();
            _stopOffline = _operation.Token.Register(() => _ = StopAfterOfflineAsync());
        }
        // Either the caller's cancellation or loss of connectivity aborts the start.
        using var start = CancellationTokenSource.CreateLinkedTokenSource(ct, _operation?.Token ?? CancellationToken.None);
        try { await _hub.StartAsync(start.Token).ConfigureAwait(false); }
        catch
        {
            // Exception precedence: caller cancellation first, then the connectivity-unavailable
            // signal, else the original failure, so callers see the actual cause rather than a
            // generic transport error.
            ct.ThrowIfCancellationRequested();
            _operation?.ThrowIfUnavailable();
            throw;
        }
        // Connectivity can drop just as the start completes, so it is checked again before the
        // connected state is reported.
        _operation?.ThrowIfUnavailable();
        Raise(HubStateChanged, _hub.State);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        // The hub is stopped before the scope is released; if the stop throws, the scope and
        // registration stay in place.
        await _hub.StopAsync(ct).ConfigureAwait(false);
        _stopOffline.Dispose();
        _operation?.Dispose();
        Raise(HubStateChanged, _hub.State);
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange returns the previous value, so every call after the first sees 1 and returns.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stopOffline.Dispose();
        _operation?.Dispose(); foreach (var r in _handlerRegistrations) r.Dispose();
        _handlerRegistrations.Clear();
        await _hub.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a session against <paramref name="endpoint"/> authenticating
    /// with <paramref name="bearerToken"/>. Certificate pinning is enforced
    /// via <paramref name="pinStore"/>; drift surfaces as a
    /// <see cref="PinningViolationException"/> on the first negotiation.
    /// </summary>
    /// <param name="httpMessageHandlerFactory">Optional factory for a custom inner message
    /// handler (e.g. <c>HttpClientHandler</c> + embedded-CA <c>X509Certificate2</c>) to be used
    /// instead of the default <c>SocketsHttpHandler</c>.</param>
    public static RemoteHubSession Build(
        Uri endpoint,
        string bearerToken,
        IPinnedCertStore pinStore,
        string? serverName = null,
        Func<HttpMessageHandler?>? httpMessageHandlerFactory = null,
        SynchronizationContext? syncContext = null,
        IRemoteConnectionStore? connectionStore = null,
        PelvaZo.Domain.Interfaces.IConnectivityService? connectivity = null)
    {
        if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
        if (string.IsNullOrEmpty(bearerToken)) throw new ArgumentException("bearerToken required", nameof(bearerToken));
        if (pinStore == null) throw new ArgumentNullException(nameof(pinStore));

        var hubUrl = new Uri(endpoint, "/hub/v1");

        // Assigned only after the connection is built; the closures below read it at connect or
        // retry time, and a null there is treated as having no scope.
        RemoteHubSession? session = null;

        var builder = new HubConnectionBuilder()
            .WithUrl(hubUrl, opts =>
            {
                opts.AccessTokenProvider = () => Task.FromResult<string?>(bearerToken);

                if (connectivity is not null)
                {
                    // Handler chain, outermost first: HubOperationHttpHandler,
                    // ConnectivityHttpHandler, then the caller's handler or a pinning handler over
                    // SocketsHttpHandler with redirects disabled.
                    opts.HttpMessageHandlerFactory = _ =>
                    {
                        var core = new HubOperationHttpHandler(() => session?._operation);
                        core.InnerHandler = new ConnectivityHttpHandler(connectivity)
                        { InnerHandler = httpMessageHandlerFactory?.Invoke() ?? new CertificatePinningHandler(pinStore, new SocketsHttpHandler { AllowAutoRedirect = false }) };
                        return core;
                    };
                    // Builds the socket here so its lifetime is tied both to the session-wide
                    // scope and to a per-socket scope handed to the returned
                    // ConnectivityWebSocket.
                    opts.WebSocketFactory = async (context, cancellationToken) =>
                    {
                        var generation = session?._operation; generation?.ThrowIfUnavailable();
                        var generationCancellation = generation is null ? null :
                            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Token);
                        // Per-socket scope whose token fires on SignalR's cancellation, on the
                        // session scope's token, or on its own connectivity loss.
                        var operation = new ConnectivityOperationScope(connectivity, generationCancellation?.Token ?? cancellationToken);
                        var socket = new System.Net.WebSockets.ClientWebSocket();
                        try
                        {
                            operation.ThrowIfUnavailable();
                            // Because the socket is built here, the configured headers and the
                            // bearer token are copied onto it by hand.
                            foreach (var header in context.Options.Headers) socket.Options.SetRequestHeader(header.Key, header.Value);
                            socket.Options.SetRequestHeader("Authorization", "Bearer " + bearerToken);
                            // This applies the WebSocketConfiguration set below, which installs
                            // the pin check on this socket.
                            context.Options.WebSocketConfiguration?.Invoke(socket.Options);
                            // Aborts an in-flight connect as soon as the scope fires; the
                            // registration ends when the connect returns.
                            using var abort = operation.Token.Register(socket.Abort);
                            await socket.ConnectAsync(context.Uri, operation.Token).ConfigureAwait(false);
                            generation?.ThrowIfUnavailable(); operation.ThrowIfUnavailable();
                            // On success the per-socket scope and linked source pass to
                            // ConnectivityWebSocket; only the failure path disposes them here.
                            return new ConnectivityWebSocket(socket, operation, generationCancellation);
                        }
                        catch
                        {
                            socket.Dispose();
                            // Same precedence as StartAsync: SignalR's cancellation, then the
                            // session scope, then the per-socket scope, else the original
                            // exception.
                            try { cancellationToken.ThrowIfCancellationRequested(); generation?.ThrowIfUnavailable(); operation.ThrowIfUnavailable(); }
                            finally { operation.Dispose(); generationCancellation?.Dispose(); }
                            throw;
                        }
                    };
                }

                {
                    // Without connectivity, the caller's factory is used as is, else the pinning
                    // handler over the pin store.
                    if (connectivity is null) opts.HttpMessageHandlerFactory = _ => httpMessageHandlerFactory?.Invoke()
                        ?? new CertificatePinningHandler(pinStore, new SocketsHttpHandler { AllowAutoRedirect = false });

                    // Mirror the SocketsHttpHandler pin-validation callback so that the
                    // WebSocket upgrade path also rejects cert drift. SocketsHttpHandler's
                    // callbacks do NOT apply to ClientWebSocket, which creates a separate
                    // managed WebSocket that doesn't run through SocketsHttpHandler.
                    opts.WebSocketConfiguration = wsOptions =>
                    {
                        wsOptions.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                        {
                            string hostKey = hubUrl.Host;
                            string dataSource = hubUrl.Port > 0 ? $"{hostKey}:{hubUrl.Port}" : hostKey;

                            // The callback must return a bool synchronously, so the async store
                            // lookups are blocked on.
                            var pinned = pinStore.TryGetAsync(dataSource).AsTask().GetAwaiter().GetResult()
                                      ?? pinStore.TryGetAsync(hostKey).AsTask().GetAwaiter().GetResult();

                            // Without a stored pin, only a certificate with no policy errors at
                            // all is accepted.
                            if (pinned is null)
                                return errors == System.Net.Security.SslPolicyErrors.None;

                            // With a pin, chain errors are not checked, so a self-signed
                            // certificate passes as long as it is present, matches the host name
                            // and has the pinned fingerprint.
                            if (certificate is null) return false;
                            if ((errors & System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable) != 0) return false;
                            if ((errors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;

                            // Converted so ComputeFingerprint always receives an X509Certificate2.
                            var cert2 = certificate as System.Security.Cryptography.X509Certificates.X509Certificate2
                                        ?? System.Security.Cryptography.X509Certificates.X509CertificateLoader
                                            .LoadCertificate(certificate.GetRawCertData());
                            var actual = CertificatePinningHandler.ComputeFingerprint(cert2);

                            // The stored pin is normalized to the form ComputeFingerprint yields,
                            // then compared exactly.
                            return string.Equals(actual, CertificatePinningHandler.NormalizeFingerprint(pinned),
                                                 StringComparison.Ordinal);
                        };
                    };
                }
            })
            .WithAutomaticReconnect(new BoundedExponentialRetryPolicy(connectivity, () => session?._operation));

        var hubConnection = builder.Build();

        // Falls back to the context current when Build runs, so a session built on a UI thread
        // posts its events to that thread.
        session = new RemoteHubSession(
            hubConnection,
            pinStore,
            endpoint,
            serverName,
            syncContext ?? SynchronizationContext.Current,
            connectionStore,
            connectivity);

        return session;
    }

    /// <summary>
    /// Outermost HTTP handler that binds each request to the session scope current when the request
    /// is sent.
    /// </summary>
    private sealed class HubOperationHttpHandler : DelegatingHandler
    {
        private readonly Func<ConnectivityOperationScope?> current;
        public HubOperationHttpHandler(Func<ConnectivityOperationScope?> current) => this.current = current;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var generation = current(); generation?.ThrowIfUnavailable();
            using var linked = generation is null ? null : CancellationTokenSource.CreateLinkedTokenSource(ct, generation.Token);
            HttpResponseMessage? response = null;
            // A response obtained just as connectivity drops is disposed, and the same exception
            // precedence as the socket factory applies.
            try { response = await base.SendAsync(request, linked?.Token ?? ct).ConfigureAwait(false); generation?.ThrowIfUnavailable(); return response; }
            catch { response?.Dispose(); ct.ThrowIfCancellationRequested(); generation?.ThrowIfUnavailable(); throw; }
        }
    }

    private sealed class BoundedExponentialRetryPolicy : IRetryPolicy
    {
        private readonly PelvaZo.Domain.Interfaces.IConnectivityService? _connectivity;
        private readonly Func<ConnectivityOperationScope?> current;

        public BoundedExponentialRetryPolicy(PelvaZo.Domain.Interfaces.IConnectivityService? connectivity, Func<ConnectivityOperationScope?> current)
        {
            _connectivity = connectivity;
            this.current = current;
        }

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // Returning null ends automatic reconnection; with no connectivity service this
            // comparison is false and retries continue.
            if (_connectivity?.IsEffectivelyOnline == false) return null;
            try { current()?.ThrowIfUnavailable(); }
            catch (OperationCanceledException) { return null; }
            // Delays double and cap at 30 s: retry counts 0 to 4 give 1, 2, 4, 8, 16 s, and from
            // count 5 on 2^5 is 32, so 30 s.
            var exponent = Math.Min(retryContext.PreviousRetryCount, 5);
            return TimeSpan.FromSeconds(Math.Min(Math.Pow(2, exponent), 30));
        }
    }

    private async Task OnPairingRotatedAsync(PairingRotatedDto payload)
    {
        // Update the local fingerprint store so the next socket open
        // accepts the new cert. Without this, automatic reconnect would
        // fail closed once the pinned cert drifts.
        var hostKey = Endpoint.Host;
        // Same "host:port" key the WebSocket pin check tries first; the hub URL shares this
        // endpoint's host and port.
        var dataSource = Endpoint.Port > 0 ? $"{hostKey}:{Endpoint.Port}" : hostKey;
        await _pinStore.SetAsync(dataSource, payload.NewFingerprint).ConfigureAwait(false);
        // The stored pin is replaced before PairingRotated is raised, so subscribers already see
        // the new fingerprint stored.
        _connectionStore?.UpdateFingerprint(payload.NewFingerprint);

        Raise(PairingRotated, payload);
    }

    private Task OnRevokedAsync(RevokedDto payload)
    {
        IsRevoked = true;   // terminal: blocks future StartAsync / reconnects
        Raise(Revoked, payload);
        // Started without awaiting so the handler returns at once; any stop failure is discarded.
        _ = Task.Run(async () =>
        {
            try { await _hub.StopAsync().ConfigureAwait(false); }
            catch (Exception) { }
        });
        return Task.CompletedTask;
    }

    private Task OnHubClosedAsync(Exception? ex)
    {
        Raise(HubStateChanged, _hub.State);
        return Task.CompletedTask;
    }

    private Task OnHubReconnectingAsync(Exception? ex)
    {
        Raise(HubStateChanged, _hub.State);
        return Task.CompletedTask;
    }

    private Task OnHubReconnectedAsync(string? id)
    {
        Raise(HubStateChanged, _hub.State);
        return Task.CompletedTask;
    }

    private void Raise<T>(Action<T>? handler, T payload)
    {
        if (handler is null) return;
        if (_syncContext is null)
        {
            // No dispatch context — fire inline. Tests + console apps
            // typically take this path.
            handler(payload);
            return;
        }
        // A static lambda with tuple state captures nothing; the handler delegate is taken when
        // Raise is called and runs later on the context.
        _syncContext.Post(static state =>
        {
            var (h, p) = ((Action<T>, T))state!;
            h(p);
        }, (handler, payload));
    }

    private async Task StopAfterOfflineAsync()
    {
        // Runs unobserved from a token callback, so any stop failure is discarded here.
        try { await _hub.StopAsync().ConfigureAwait(false); } catch (Exception) { }
    }
}
