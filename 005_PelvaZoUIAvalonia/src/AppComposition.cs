using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Hosting;
using PelvaZo.Playback.LibVlc;
using PelvaZo.Presentation.Columns;
using PelvaZo.Presentation.ContextMenus;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Remote.Server.Internal;
using PelvaZo.Remote.Server.Security;
using PelvaZo.Remote.Server.Tls;
using PelvaZo.Services;
using PelvaZo.Services.Events;
using PelvaZo.Services.Scrobbling;
using PelvaZo.Services.Network;
using PelvaZo.Services.Library;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Services.LibraryBrowsing;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.Services.Playback;
using PelvaZo.Services.Playlists;
using PelvaZo.Services.SimilarityEngine;
using PelvaZo.Presentation.Services;
using PelvaZo.UI.Avalonia.Platform.Linux;
using PelvaZo.UI.Avalonia.Services;
using Spotify.Connector;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;

namespace PelvaZo.UI.Avalonia;

/// <summary>
/// The desktop app's composition root: Hosting's storage, credential, export and background-task
/// registrations, the services, the LibVLC player, and the Avalonia services, view models and
/// main window.
/// </summary>
internal static class AppComposition
{
    /// <param name="remote">The stored pairing when the app starts in Remote mode; null for Local.</param>
    public static ServiceProvider Build(AppStorageProfile profile, PairingBlob? remote = null)
    {
        var services = new ServiceCollection();
        Register(services, profile, remote);
        return services.BuildServiceProvider();
    }

    public static void Register(IServiceCollection services, AppStorageProfile profile, PairingBlob? remote = null)
    {
        services.AddLogging();

        // Hosting (006)
        services.AddPelvaZoStorage(profile);
        services.AddPelvaZoCredentialStorage();
        services.AddDesktopBackgroundTasks();
        services.AddFavoritesExportInfrastructure();
        services.AddPlaylistExportWriter();

        // Playback (013)
        services.AddLibVlcPlayback();

        // Services (011)
        services.AddDesktopLibraryServices();
        services.AddSingleton<LibraryReconstructionService>();
        services.AddSingleton<PlaylistAddWorkflow>();

        // Remote mode (002 through Hosting) in place of the local library, playlists and plays.
        if (remote is not null)
        {
            services.AddRemoteMode(remote);
            // The server's tracks are read through the client that carries the device token.
            services.AddSingleton<IAudioPlayer>(sp => new LibVlcAudioPlayer(sp.GetRequiredService<LibVlcPlayerFactory>(), sp.GetRequiredService<RemoteClient>().Http));
        }

        // Scrobbling (007): the player's observations reach Last.fm through the hook.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<PlaybackObservationSource>();
        services.AddSingleton<IPlaybackObservationSource>(sp => sp.GetRequiredService<PlaybackObservationSource>());
        services.AddSingleton<ScrobblingPlaybackHook>();

        // The remote server (004) that the app hosts over its library and player, as the WPF app
        // registers it: its token in the credential store, its certificate and the certificate
        // passwords in the app's folder.
        services.AddSingleton<ISecureTokenStore, CredentialStoreTokenStore>();
        services.AddSingleton<ICertificatePasswordStore>(
            new FileBackedCertificatePasswordStore(Path.Combine(profile.AppDataPath, "remote-server-passwords.json")));
        services.AddSingleton(sp => new CertificateProvisioner(Path.Combine(profile.AppDataPath, "remote-server.pfx"),
            sp.GetRequiredService<ICertificatePasswordStore>(), sp.GetRequiredService<ILogger<CertificateProvisioner>>()));
        services.AddSingleton<IHostPlayback>(sp => sp.GetRequiredService<PlaybackControlsViewModel>()
            .CreateHostPlayback(sp.GetRequiredService<IUiDispatcher>(), sp.GetRequiredService<IPlaylistService>()));
        services.AddPelvaZoRemoteServer();

        // Avalonia services
        services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<IThemeService>(sp => sp.GetRequiredService<ThemeService>());
        services.AddSingleton<AvaloniaNotificationService>();
        services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<AvaloniaNotificationService>());
        services.AddSingleton<AvaloniaConfirmationDialogService>();
        services.AddSingleton<IConfirmationDialogService>(sp => sp.GetRequiredService<AvaloniaConfirmationDialogService>());
        services.AddSingleton<IFileDialogService, AvaloniaFileDialogService>();
        services.AddSingleton<ITrackColumnService, AvaloniaTrackColumnService>();
        services.AddSingleton<IDuplicateTrackDetectionService, NoDuplicateTrackDetectionService>();
        services.AddSingleton<IPlatformShell, LinuxPlatformShell>();
        services.AddSingleton<ISpotifyConnectorService, UnconnectedSpotifyConnector>();
        services.AddSingleton<WindowStateService>();

        // View models and the main window
        services.AddSingleton<NowPlayingViewModel>();
        services.AddSingleton<PlaybackControlsViewModel>();
        services.AddSingleton<QueueViewModel>();
        services.AddSingleton<LibraryFilterViewModel>();
        services.AddSingleton<LibraryViewModel>();
        services.AddSingleton<PlaylistsViewModel>();
        services.AddSingleton<PlaylistEditorViewModel>();
        services.AddSingleton<NetworkViewModel>();
        services.AddTransient<ScanFoldersViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<EqualizerViewModel>();
        services.AddTransient<FileOrganizationViewModel>();
        services.AddTransient<DapSyncViewModel>();
        services.AddTransient(sp => ActivatorUtilities.CreateInstance<Presentation.ViewModels.TechnicalsViewModel>(
            sp, sp.GetRequiredService<AppStorageProfile>().LogDirectoryPath));
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// The stored pairing when the preferences say Remote and a pairing is stored (as the
    /// Connect-to-remote dialog leaves them); otherwise null, and the app stays local.
    /// </summary>
    public static async Task<PairingBlob?> ReadRemoteConnectionAsync(IServiceProvider services)
    {
        await using var db = await services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();
        var mode = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).Select(p => p.ConnectionMode).FirstOrDefaultAsync();
        return string.Equals(mode, "Remote", StringComparison.OrdinalIgnoreCase)
            ? services.GetRequiredService<IRemoteConnectionStore>().TryLoad()
            : null;
    }

    /// <summary>
    /// Starts what runs beside the windows: the Last.fm account state and the scrobbling hook,
    /// the Favorites playlist's upkeep, the background workers (enrichment, AI suggestions,
    /// backups, rescans, similarity, discovery; none in Remote mode), and in Remote mode the hub
    /// session. A server that cannot be reached leaves the session
    /// disconnected, which the window's remote status shows.
    /// </summary>
    public static async Task StartAsync(IServiceProvider services)
    {
        await services.GetRequiredService<ILastFmAccountSessionService>().InitializeAsync();
        services.GetRequiredService<ScrobblingPlaybackHook>();
        // The Favorites playlist is reconciled with the tracks marked favourite now and after each
        // change, and the playlists view shows it once a pass is done (the coordinator does
        // nothing in Remote mode).
        var changes = services.GetRequiredService<IFavoritesLibraryChangeNotifier>();
        services.GetRequiredService<ITrackFavoriteService>().FavoriteChanged += (_, e) =>
            changes.Publish(FavoritesLibraryChangeKind.MetadataChanged, [e.TrackId]);
        var favorites = services.GetRequiredService<IFavoritesExportCoordinator>();
        favorites.StatusChanged += (_, status) =>
        {
            if (status.CompletedGeneration == status.RequestedGeneration)
                _ = services.GetRequiredService<IUiDispatcher>().InvokeAsync(() => _ = services.GetRequiredService<PlaylistsViewModel>().LoadAsync());
        };
        await favorites.StartAsync();
        await services.GetRequiredService<IBackgroundTaskCoordinator>().StartAsync();
        if (services.GetService<IRemoteSession>() is not { } session)
            return;
        services.GetRequiredService<Presentation.ViewModels.RemoteSessionPresentationState>();
        try
        {
            await session.StartAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            services.GetRequiredService<ILogger<ServiceProvider>>().LogWarning(ex, "The remote server could not be reached");
        }
    }

    /// <summary>
    /// Starts the hosted remote server when the saved settings enable it and no remote pairing is
    /// in use, with the options those settings give, as the WPF app does at start; a failed bind
    /// or certificate is logged and the app runs without it.
    /// </summary>
    public static async Task StartRemoteServerAsync(IServiceProvider services)
    {
        if (services.GetService<IRemoteSession>() is not null)
            return;
        UserPreferences? prefs;
        await using (var db = await services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
            prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync();
        if (prefs?.RemoteServerEnabled != true)
            return;
        try
        {
            // Started on the thread pool, so that none of the server's continuations run on (or
            // wait for) the UI thread.
            var controller = services.GetRequiredService<RemoteServerController>();
            await Task.Run(() => controller.ApplyAsync(o => RemoteServerPreferences.ApplyTo(o, prefs)));
        }
        catch (Exception ex)
        {
            services.GetRequiredService<ILogger<ServiceProvider>>().LogError(ex, "The remote server did not start");
        }
    }

    /// <summary>
    /// Stops the hosted remote server as the app exits. The stop runs on the thread pool: ASP.NET
    /// Core's awaits would wait for the UI thread that waits here.
    /// </summary>
    public static void StopRemoteServer(IServiceProvider? services)
    {
        if (services?.GetService<RemoteServerController>() is { } controller)
            Task.Run(() => controller.StopAsync()).GetAwaiter().GetResult();
    }

    /// <summary>Brings the app's database to the latest migration, creating it on first start.</summary>
    public static async Task MigrateDatabaseAsync(IServiceProvider services)
    {
        var factory = services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();
        await using var db = await factory.CreateDbContextAsync();
        await db.Database.MigrateAsync();
    }
}
