/*
 * Registers the remote-mode services from a stored pairing: one HTTP client to the paired
 * endpoint, a hub session, a shared write-gate state, and server-backed library, playlist,
 * play-event, playback-state and artwork services. The library, playlist, playback-state and
 * artwork factories all resolve the same RemoteClient singleton, so they share its handler chain
 * and bearer token.
 */
using System.Globalization;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using PelvaZo.Services;
using PelvaZo.Services.LocalArtwork;

namespace PelvaZo.Hosting;

public static class RemoteModeServiceCollectionExtensions
{
    /// <summary>
    /// Remote mode: the library, playlists, plays, session state and artwork come from the paired
    /// server. Registered after the local services, these take their place; the client pins the
    /// stored certificate and sends the device token, and the hub session (IRemoteSession) is
    /// built here and started by the host.
    /// </summary>
    public static IServiceCollection AddRemoteMode(this IServiceCollection services, PairingBlob pairing)
    {
        // Parsed once up front, so a malformed endpoint throws here at registration rather than
        // later, when a service is first resolved.
        var endpoint = new Uri(pairing.Endpoint);
        // Builds an absolute stream URI by putting the invariant-culture id into the route's {id}
        // slot and resolving the result against the endpoint. Invariant culture keeps the digits
        // unlocalized, so id 42 always becomes 42.
        Uri Stream(int id) => new(endpoint, RemoteRoutes.TrackStream.Replace("{id}", id.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));

        services.AddSingleton(sp =>
        {
            // Handler chain, outermost first: the connectivity handler, then certificate pinning,
            // then a socket handler with redirects turned off, so a redirect response reaches the
            // caller instead of being followed.
            var handler = new ConnectivityHttpHandler(sp.GetRequiredService<IConnectivityService>())
            {
                InnerHandler = new CertificatePinningHandler(sp.GetRequiredService<IPinnedCertStore>(), new SocketsHttpHandler { AllowAutoRedirect = false }),
            };
            var http = new HttpClient(handler) { BaseAddress = endpoint };
            // Set as a default header, so every request through this client carries the pairing
            // token.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pairing.Token);
            return new RemoteClient(http);
        });
        services.AddSingleton<IRemoteSession>(sp => RemoteHubSession.Build(endpoint, pairing.Token,
            sp.GetRequiredService<IPinnedCertStore>(), pairing.ServerName,
            connectionStore: sp.GetRequiredService<IRemoteConnectionStore>(),
            connectivity: sp.GetRequiredService<IConnectivityService>()));
        services.AddSingleton<RemoteSessionPresentationState>();
        // Resolves to the same singleton as RemoteSessionPresentationState, so the write gate and
        // the presentation state are one object.
        services.AddSingleton<IRemoteWriteGate>(sp => sp.GetRequiredService<RemoteSessionPresentationState>());
        services.AddSingleton<IRemoteModeGate, RemoteModeGate>();

        services.AddSingleton<ILibraryBrowseService>(sp => new RemoteLibraryBrowseService(sp.GetRequiredService<RemoteClient>(), Stream));
        services.AddSingleton<IPlaylistService>(sp => new RemotePlaylistService(sp.GetRequiredService<RemoteClient>(), Stream));
        services.AddSingleton<IPlaylistImportExportService, RemotePlaylistImportExportService>();
        services.AddSingleton<IFavoritesPlaylistService, RemoteFavoritesPlaylistService>();
        services.AddSingleton<IPlaylistGeneratorService, RemotePlaylistGeneratorService>();
        services.AddSingleton<IPlaylistGenerationBackgroundService, RemotePlaylistGenerationBackgroundService>();
        services.AddSingleton<IPlayEventService, RemotePlayEventService>();
        services.AddSingleton<IPlaybackStateService>(sp => new RemotePlaybackStateService(sp.GetRequiredService<RemoteClient>()));
        // Artwork reuses the RemoteClient's HttpClient, so image downloads get the same pinning
        // and token, and they are cached in a "remote" subfolder of the artwork cache directory.
        services.AddSingleton<IArtworkCacheService>(sp => new RemoteArtworkCacheService(
            new RemoteArtworkCache(sp.GetRequiredService<RemoteClient>().Http,
                Path.Combine(sp.GetRequiredService<AppStorageProfile>().ArtworkCacheDirectoryPath, "remote")),
            endpoint));
        return services;
    }

    private sealed class RemoteModeGate : IRemoteModeGate
    {
        public bool IsRemote => true;
    }
}
