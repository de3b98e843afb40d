/*
 * Builds, starts and stops an embedded ASP.NET Core server over the app's own service container.
 * StartAsync prepares the certificate, migrates a legacy token, registers services with a fixed
 * set of app services forwarded into a per-request app scope, binds Kestrel and wires the
 * middleware. After the server is listening it starts domain-event forwarding to SignalR clients,
 * a polling loop for changes written by other processes, and mDNS advertising. StopAsync takes
 * these down before stopping and disposing the web app. _app doubles as the running flag, and the
 * _watch token is shared by the poll loop and the playback event hook.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Remote.Server.Hub;
using PelvaZo.Remote.Server.Internal;
using PelvaZo.Remote.Server.Tls;
using PelvaZo.Remote.Server.Transcoding;
using PelvaZo.Services.Events;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.Services.Playlists;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelvaZo.Remote.Server;

/// <summary>
/// Runs the remote API: an ASP.NET Core server built on each start over the app's service
/// provider, bound as <see cref="RemoteServerOptions"/> say. The app's services reach the
/// controllers through forwarding registrations, so both sides share one database, event bus and
/// token service. Registered as a hosted service, it serves from the app's start.
/// </summary>
public sealed class RemoteServerHost : IHostedService, IAsyncDisposable
{
    /// <summary>Five rejected tokens within a minute block the address until the oldest ages out.</summary>
    private const int AuthFailuresPerMinute = 5;

    /// <summary>
    /// Passed to the WriteRateLimiter together with a one-minute window.
    /// </summary>
    private const int WritesPerMinute = 120;

    /// <summary>How often the running server reads what admin commands in another process changed.</summary>
    private static readonly TimeSpan AdminChangePoll = TimeSpan.FromSeconds(5);

    /// <summary>App services the controllers take per request, resolved in a scope of the app.</summary>
    private static readonly Type[] PerRequestAppServices =
    [
        typeof(IDbContextFactory<PelvaZoDbContext>), typeof(IDomainEventBus), typeof(ITokenService),
        typeof(ILibraryBrowseService), typeof(ILocalArtworkResolver), typeof(IPlaylistService),
        typeof(IQueueService), typeof(IFavoritesPlaylistService), typeof(IFavoritesLibraryChangeNotifier),
        typeof(FavoritesPlaylistReconciler), typeof(IPlaylistGeneratorService), typeof(IHostPlayback),
    ];

    /// <summary>
    /// The app's container; the web app gets its own container, and only the registrations in
    /// ConfigureServices connect the two.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly RemoteServerOptions _options;
    private readonly ILogger<RemoteServerHost> _logger;
    /// <summary>
    /// Event bus subscriptions made at start, all disposed and cleared on stop.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();
    /// <summary>
    /// Non-null exactly while the server is running; StartAsync and StopAsync both use it to return
    /// early.
    /// </summary>
    private WebApplication? _app;
    private MdnsAdvertisingPolicy? _mdns;
    /// <summary>
    /// Cancelled on stop; it ends the admin poll loop and unhooks the host playback handler.
    /// </summary>
    private CancellationTokenSource? _watch;
    /// <summary>
    /// The poll loop's task, awaited on stop before its token source is disposed.
    /// </summary>
    private Task? _watching;

    public RemoteServerHost(IServiceProvider services, RemoteServerOptions options, ILogger<RemoteServerHost> logger)
    {
        _services = services;
        _options = options;
        _logger = logger;
    }

    public bool IsRunning => _app is not null;

    /// <summary>The addresses the server listens on while running, e.g. http://127.0.0.1:5734.</summary>
    public IReadOnlyCollection<string> Addresses => _app?.Urls.ToArray() ?? [];

    /// <summary>
    /// Calling this again while running does nothing.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_app is not null) return;
        // Example: TlsMode unset with a Lan bind gives SelfSigned; unset with Loopback gives None.
        var tls = _options.EffectiveTlsMode();
        // Optional here; a SelfSigned start fails without it, and when present it is also shared
        // into the web app's container.
        var provisioner = _services.GetService<CertificateProvisioner>();
        X509Certificate2? userCertificate = null;
        // A user certificate is loaded once at start and served for the whole run.
        if (tls == RemoteServerTlsMode.UserCert)
            userCertificate = await LoadUserCertificateAsync(cancellationToken).ConfigureAwait(false);
        else if (tls == RemoteServerTlsMode.SelfSigned)
            await (provisioner ?? throw new InvalidOperationException("TLS mode SelfSigned needs a registered CertificateProvisioner."))
                .EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);

        // A token left in the old single-token store becomes a device row before anyone can call.
        if (_services.GetService<ISecureTokenStore>() is { } legacyStore &&
            _services.GetService<IDbContextFactory<PelvaZoDbContext>>() is { } factory)
            await LegacyTokenMigrator.RunAsync(factory, legacyStore, _logger, cancellationToken).ConfigureAwait(false);

        // Empty Args keeps the host process's command line out of this server's configuration.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = [],
            ApplicationName = typeof(RemoteServerHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // The builder's default providers are dropped; ConfigureServices then registers the app's
        // ILoggerFactory, and being registered last, that is the instance resolved.
        builder.Logging.ClearProviders();
        ConfigureServices(builder.Services, provisioner);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            void Https(ListenOptions listen)
            {
                // With no TLS the endpoint stays plain HTTP.
                if (tls == RemoteServerTlsMode.None) return;
                // The selector reads the provisioner on every handshake, so a rotated certificate
                // is served without a restart.
                listen.UseHttps(https => https.ServerCertificateSelector = (_, _) => userCertificate ?? provisioner!.CurrentCertificate);
            }

            // Lan listens on every interface, anything else on localhost only; both use the same
            // port.
            if (_options.BindMode == RemoteServerBindMode.Lan) kestrel.ListenAnyIP(_options.Port, Https);
            else kestrel.ListenLocalhost(_options.Port, Https);
        });

        // Services must be registered before Build, and the pipeline is set up after it and before
        // the server starts.
        var app = builder.Build();
        ConfigurePipeline(app);
        await app.StartAsync(cancellationToken).ConfigureAwait(false);
        // _app is set only after the server started, so IsRunning turns true only once it is
        // listening.
        _app = app;
        // A fresh token source per run, because StopAsync disposes the old one.
        _watch = new CancellationTokenSource();
        SubscribeHubEvents(app, _watch.Token);
        _watching = WatchAdminChangesAsync(app, _watch.Token);
        // The advertiser is created through a factory so the policy can make one when it needs it;
        // advertising errors are logged as warnings.
        _mdns = new MdnsAdvertisingPolicy(_options, _services.GetService<IConnectivityService>()!, () => new MdnsAdvertiser(),
            ex => _logger.LogWarning(ex, "mDNS advertisement failed."));
        _mdns.Start();
        _logger.LogInformation("Remote server listening on {Addresses} (TLS {Tls}).", string.Join(", ", app.Urls), tls);
    }

    /// <summary>
    /// Calling this while stopped does nothing.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        var app = _app;
        if (app is null) return;
        // Clearing _app first makes IsRunning false at once and turns a second StopAsync into a
        // no-op.
        _app = null;
        _mdns?.Dispose();
        _mdns = null;
        // Disposing the subscriptions stops domain events from reaching hub clients of a server
        // that is going away.
        _subscriptions.ForEach(subscription => subscription.Dispose());
        _subscriptions.Clear();
        _watch?.Cancel();
        // The loop catches its own cancellation, so this await returns normally; the source is
        // disposed only after it, since the loop still holds its token.
        await (_watching ?? Task.CompletedTask).ConfigureAwait(false);
        _watch?.Dispose();
        _watch = null;
        // The web app is disposed even when stopping it throws.
        try
        {
            await app.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await app.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Regenerates the self-signed certificate and, while running, tells hub clients the new fingerprint.</summary>
    public async Task RotateCertificateAsync(CancellationToken cancellationToken = default)
    {
        // While running, the rotation service from the web app's container also notifies clients;
        // when stopped, the app's provisioner only regenerates; with neither registered, nothing
        // happens.
        if (_app?.Services.GetService<CertificateRotationService>() is { } rotation)
            await rotation.RotateAsync(cancellationToken).ConfigureAwait(false);
        else if (_services.GetService<CertificateProvisioner>() is { } provisioner)
            await provisioner.RegenerateAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stopping when not running returns at once, so disposing a stopped host is harmless.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private void ConfigureServices(IServiceCollection services, CertificateProvisioner? provisioner)
    {
        // The app's logging, options and certificate are shared as they are; other app services
        // are resolved per request from an app scope.
        services.AddSingleton(_services.GetRequiredService<ILoggerFactory>());
        // Both the IOptions wrapper and the bare instance are registered, so either form can be
        // injected.
        services.AddSingleton(_services.GetRequiredService<IOptions<RemoteServerOptions>>());
        services.AddSingleton(_options);
        // Replaces the default lifetime, so the embedded server hooks no process signals of its
        // own.
        services.AddSingleton<IHostLifetime, EmbeddedLifetime>();
        // One app scope per request; the request scope disposes it at the end, along with every
        // service resolved through it.
        services.AddScoped(_ => new AppScope(_services.CreateAsyncScope()));
        foreach (var type in PerRequestAppServices)
            services.AddScoped(type, sp => sp.GetRequiredService<AppScope>().Scope.ServiceProvider.GetService(type)!);
        // Certificate rotation is registered only when a provisioner exists, so
        // RotateCertificateAsync and the poll loop find it null otherwise.
        if (provisioner is not null)
        {
            services.AddSingleton(provisioner);
            services.AddSingleton<CertificateRotationService>();
            // The hosted registration resolves the same singleton, so the instance the web app
            // starts is the one rotation and reload calls use.
            services.AddHostedService(sp => sp.GetRequiredService<CertificateRotationService>());
        }

        // Example: five rejected tokens within one minute from an address trip the limit.
        services.AddSingleton(new AuthFailureRateLimiter(AuthFailuresPerMinute, TimeSpan.FromMinutes(1)));
        services.AddSingleton(new WriteRateLimiter(WritesPerMinute, TimeSpan.FromMinutes(1)));
        services.AddSingleton(new PublicRequestRateLimiter());
        services.AddSingleton<RemoteServerMetrics>();
        services.AddSingleton<IHubConnectionRegistry, HubConnectionRegistry>();
        services.AddScoped<IRemoteLibraryQueryService, RemoteLibraryQueryService>();
        services.AddScoped<IRemotePlaylistQueryService, RemotePlaylistQueryService>();
        services.AddScoped<IRemoteQueueQueryService, RemoteQueueQueryService>();
        services.AddScoped<IRemoteSessionService, RemoteSessionService>();
        services.AddScoped<IRemoteArtworkProvider, RemoteArtworkProvider>();
        services.AddScoped<IRemoteMediaFileLocator, RemoteMediaFileLocator>();
        // Singletons, so transcoding state lasts for the whole run instead of one request.
        services.AddSingleton<ITranscodingProcessFactory, ProcessTranscodingProcessFactory>();
        services.AddSingleton<ITranscodingService, FfmpegTranscodingService>();

        // The bearer scheme is also the default scheme, which is what [Authorize] on the hub and
        // the endpoints authenticates with.
        services.AddAuthentication(BearerTokenAuthenticationHandler.SchemeName)
            .AddScheme<BearerTokenSchemeOptions, BearerTokenAuthenticationHandler>(BearerTokenAuthenticationHandler.SchemeName, null);
        services.AddAuthorization();
        services.AddSignalR();
        services.AddPelvaZoRemoteApi();
    }

    private void ConfigurePipeline(WebApplication app)
    {
        // Forwarded headers run first, so the address the per-IP limiter reads is the one taken
        // from the proxy's header.
        if (_options.TrustForwardedHeaders)
        {
            var forwarded = new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto };
            // With an empty list the middleware keeps its default known proxies.
            if (_options.ForwardedHeadersKnownNetworks.Count > 0)
            {
                // Only the configured proxies are trusted, not the default loopback ones.
                forwarded.KnownNetworks.Clear();
                forwarded.KnownProxies.Clear();
                foreach (var entry in _options.ForwardedHeadersKnownNetworks)
                    if (RemoteServerOptionsValidator.TryParseNetwork(entry, out var address, out var prefix))
                        forwarded.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(address, prefix));
            }

            app.UseForwardedHeaders(forwarded);
        }

        // The same limiter instance serves both the per-IP and the per-device checks.
        var limiter = app.Services.GetRequiredService<PublicRequestRateLimiter>();
        // Runs before routing and authentication, so an address over its limit is refused before
        // any token is checked.
        app.Use(async (context, next) =>
        {
            // Requests with no remote address share the single "unknown" bucket.
            if (limiter.TryAcquireIp(context.Connection.RemoteIpAddress?.ToString() ?? "unknown")) await next(context);
            else await TooManyRequests(context);
        });
        app.UseRouting();
        app.UseAuthentication();
        // Placed after authentication so the token id claim is available; anonymous requests have
        // no claim and skip the device limit.
        app.Use(async (context, next) =>
        {
            var tokenId = context.User.FindFirst(BearerTokenAuthenticationHandler.TokenIdClaim)?.Value;
            if (tokenId is null || limiter.TryAcquireDevice(tokenId)) await next(context);
            else await TooManyRequests(context);
        });
        // Authorization comes after the device limiter, so a device over its limit gets 429 rather
        // than reaching the endpoint.
        app.UseAuthorization();
        app.MapPelvaZoRemoteApi();
    }

    /// <summary>
    /// Writes a problem-details body with status 429 and type "rate-limited".
    /// </summary>
    private static Task TooManyRequests(HttpContext context)
        => Results.Problem("Request rate limit exceeded. Slow down and retry shortly.", statusCode: StatusCodes.Status429TooManyRequests,
            title: "Too many requests", type: "rate-limited").ExecuteAsync(context);

    /// <summary>Pushes the app's domain events to hub clients as <see cref="HubMethods"/> events.</summary>
    private void SubscribeHubEvents(WebApplication app, CancellationToken stopping)
    {
        // Without an event bus the method returns before the playback hook too, so hub clients get
        // no pushed events at all.
        if (_services.GetService<IDomainEventBus>() is not { } bus) return;
        // The hub context comes from the web app's container, where SignalR is registered.
        var clients = app.Services.GetRequiredService<IHubContext<PelvaZoHub>>().Clients;
        var registry = app.Services.GetRequiredService<IHubConnectionRegistry>();
        _subscriptions.Add(bus.Subscribe<PlaylistChangedEvent>((e, ct) =>
            clients.All.SendAsync(HubMethods.PlaylistChanged, new PlaylistChangedDto(e.PlaylistId, e.Change), ct)));
        _subscriptions.Add(bus.Subscribe<RemoteSessionChangedEvent>((e, ct) =>
            clients.All.SendAsync(HubMethods.SessionChanged, new SessionChangedDto(e.Area), ct)));
        _subscriptions.Add(bus.Subscribe<LibraryScanProgressEvent>((e, ct) =>
            clients.All.SendAsync(HubMethods.LibraryScanProgress, new LibraryScanProgressDto(e.Processed, e.Total, e.CurrentFile), ct)));
        _subscriptions.Add(bus.Subscribe<PlaybackSessionMovedEvent>((e, ct) =>
            clients.All.SendAsync(HubMethods.PlaybackMoved, new PlaybackMovedDto(e.TokenId ?? string.Empty, e.TokenName ?? string.Empty, e.MovedAt), ct)));
        // Only the revoked token's connections get the Revoked message; with none, only a log line
        // with an abort count of zero is written.
        _subscriptions.Add(bus.Subscribe<TokenRevokedEvent>(async (e, ct) =>
        {
            // The revoked device hears why before its connections close.
            var connections = registry.GetConnectionsForToken(e.TokenId);
            if (connections.Count > 0)
                await clients.Clients(connections).SendAsync(HubMethods.Revoked, new RevokedDto("revoked"), ct).ConfigureAwait(false);
            // Aborting comes after the awaited send, so the reason reaches the device before its
            // connections are closed.
            RemoteServerLog.HubRevokedDisconnect(_logger, e.TokenId, registry.AbortConnectionsForToken(e.TokenId));
        }));
        // The host player's own changes go out as its new snapshot.
        if (_services.GetService<IHostPlayback>() is { } playback)
        {
            // Fire-and-forget; SendPlaybackAsync catches its own errors, so the event raiser is
            // not blocked.
            void OnChanged() => _ = SendPlaybackAsync(playback, clients);
            playback.Changed += OnChanged;
            // Cancelling the watch token on stop unhooks the handler, as bus subscriptions are
            // unhooked through _subscriptions.
            stopping.Register(() => playback.Changed -= OnChanged);
        }
    }

    /// <summary>
    /// Takes no cancellation token; any failure from the snapshot or the send is logged as a
    /// warning and dropped.
    /// </summary>
    private async Task SendPlaybackAsync(IHostPlayback playback, IHubClients clients)
    {
        try
        {
            await clients.All.SendAsync(HubMethods.PlaybackChanged, await playback.GetSnapshotAsync().ConfigureAwait(false)).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Sending the host playback snapshot to hub clients failed.");
        }
    }

    /// <summary>
    /// --revoke-device and --regenerate-cert run in a process of their own and publish nothing
    /// here, so the running server reads what they wrote: tokens revoked since its last look go
    /// out as <see cref="TokenRevokedEvent"/>, and a rewritten certificate file is served and
    /// announced.
    /// </summary>
    private async Task WatchAdminChangesAsync(WebApplication app, CancellationToken cancellationToken)
    {
        var bus = _services.GetService<IDomainEventBus>();
        var factory = _services.GetService<IDbContextFactory<PelvaZoDbContext>>();
        var rotation = app.Services.GetService<CertificateRotationService>();
        var registry = app.Services.GetRequiredService<IHubConnectionRegistry>();
        // Starts at the current time, so tokens revoked before this run are never announced.
        var revokedSince = DateTime.UtcNow;
        // The first check happens one poll interval after start, not at once.
        using var timer = new PeriodicTimer(AdminChangePoll);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    // Revocations matter only to connected hub clients; a revoked token's requests
                    // are refused anyway.
                    if (bus is not null && factory is not null && registry.ActiveConnectionCount > 0)
                    {
                        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
                        // The strict comparison keeps the newest already-announced row out of the
                        // next query. Example: rows revoked at t+1s and t+3s are published,
                        // revokedSince becomes t+3s, and the next tick returns only later ones.
                        var revoked = await db.RemoteTokens.AsNoTracking().Where(token => token.RevokedAt > revokedSince)
                            .Select(token => new { token.Id, RevokedAt = token.RevokedAt!.Value }).ToListAsync(cancellationToken).ConfigureAwait(false);
                        revoked.ForEach(token => bus.Publish(new TokenRevokedEvent(token.Id)));
                        if (revoked.Count > 0) revokedSince = revoked.Max(token => token.RevokedAt);
                    }

                    // Runs on every tick, whether or not any revocation check happened.
                    if (rotation is not null) await rotation.ReloadChangedAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogWarning(exception, "Reading admin changes failed; trying again.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The server stopped.
        }
    }

    /// <summary>
    /// The password comes from the store only when a reference is set and a store is registered;
    /// otherwise the file is opened with a null password.
    /// </summary>
    private async Task<X509Certificate2> LoadUserCertificateAsync(CancellationToken cancellationToken)
    {
        string? password = null;
        if (!string.IsNullOrWhiteSpace(_options.UserCertPasswordRef) && _services.GetService<ICertificatePasswordStore>() is { } store)
            password = await store.TryGetAsync(_options.UserCertPasswordRef, cancellationToken).ConfigureAwait(false);
        // Only an explicit TlsMode of UserCert leads here, and the validator requires UserCertPath
        // in that case.
        return X509CertificateLoader.LoadPkcs12FromFile(_options.UserCertPath!, password);
    }

    /// <summary>Ends the app scope behind one request's forwarded services.</summary>
    private sealed class AppScope(AsyncServiceScope scope) : IAsyncDisposable
    {
        /// <summary>
        /// Exposes the scope so forwarded registrations can resolve from its provider.
        /// </summary>
        public AsyncServiceScope Scope => scope;

        public ValueTask DisposeAsync() => scope.DisposeAsync();
    }

    /// <summary>The app owns Ctrl+C and shutdown; the embedded server only follows its calls.</summary>
    private sealed class EmbeddedLifetime : IHostLifetime
    {
        /// <summary>
        /// Returns at once, so the web app neither waits for nor reacts to a host lifetime signal.
        /// </summary>
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
