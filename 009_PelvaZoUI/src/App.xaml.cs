using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Hosting;
using PelvaZo.Playback.NAudio;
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
using PelvaZo.Services.Library;
using PelvaZo.Services.LibraryBrowsing;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Services.Network;
using PelvaZo.Services.Playback;
using PelvaZo.Services.Playlists;
using PelvaZo.Services.SimilarityEngine;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.Storage;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Services;
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Views;
using Spotify.Connector;

namespace PelvaZo.UI;

/// <summary>
/// Starts the desktop app on Windows: shows the splash window, builds the services on the storage
/// profile, brings the database up to date, applies the saved theme and opens the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>The app's services; views that XAML builds resolve what they need here.</summary>
    public IServiceProvider Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var splash = new SplashWindow();
        splash.Show();

        const int steps = 4;
        await splash.UpdateStatusAsync("Configuring services", 1, steps);
        var profile = AppStorageProfileResolver.Resolve(AppContext.BaseDirectory);
        var services = Build(profile, null);
        Services = services;

        await splash.UpdateStatusAsync("Migrating the database", 2, steps);
        // The data and log folders exist before the database opens in them.
        Services.GetRequiredService<DevelopmentStorageBootstrapper>().EnsureInitialized();
        UserPreferences? prefs;
        await using (var db = await Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
        {
            await db.Database.MigrateAsync();
            prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync();
        }

        // Remote mode, as the Connect-to-remote dialog saves it with its pairing: the services are
        // composed again over the paired server.
        var pairing = string.Equals(prefs?.ConnectionMode, "Remote", StringComparison.OrdinalIgnoreCase)
            ? Services.GetRequiredService<IRemoteConnectionStore>().TryLoad()
            : null;
        if (pairing is not null)
        {
            await services.DisposeAsync();
            Services = Build(profile, pairing);
        }

        await splash.UpdateStatusAsync("Loading your groove", 3, steps);
        Services.GetRequiredService<IThemeService>().ApplyTheme(prefs?.Theme ?? string.Empty);
        // The saved audio output, as the settings load and save it, before anything plays.
        var output = Services.GetRequiredService<AudioOutputSettings>();
        output.DeviceId = prefs?.AudioOutputDeviceId;
        output.Exclusive = prefs?.AudioOutputExclusive ?? false;
        output.Channels = prefs?.AudioOutputChannels ?? 0;
        output.DesiredLatency = prefs?.AudioBufferLatencyMs ?? 300;
        output.NumberOfBuffers = prefs?.AudioBufferCount ?? 3;
        // Scrobbling starts with the account link loaded; the hook lives as long as the app.
        await Services.GetRequiredService<ILastFmAccountSessionService>().InitializeAsync();
        Services.GetRequiredService<ScrobblingPlaybackHook>();
        // The background workers (enrichment, AI suggestions, backups, similarity, discovery).
        await Services.GetRequiredService<IBackgroundTaskCoordinator>().StartAsync();
        if (pairing is not null) await StartRemoteSessionAsync();

        await splash.UpdateStatusAsync("Ready to jam!", steps, steps);
        var window = Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
        splash.Close();
        // After the window, so the playback view model that the server's player routes use is
        // built on the UI thread.
        if (pairing is null && prefs?.RemoteServerEnabled == true) await StartRemoteServerAsync(prefs);
    }

    /// <summary>
    /// Connects the hub session to the paired server; one that cannot be reached leaves the
    /// session disconnected, which the window's remote status shows.
    /// </summary>
    private async Task StartRemoteSessionAsync()
    {
        Services.GetRequiredService<RemoteSessionPresentationState>();
        try
        {
            await Services.GetRequiredService<IRemoteSession>().StartAsync();
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or OperationCanceledException)
        {
            Services.GetRequiredService<ILogger<App>>().LogWarning(ex, "The remote server could not be reached.");
        }
    }

    /// <summary>
    /// Starts the hosted server with the options that the settings saved, as their save applies
    /// them; a failed bind or certificate is logged and the app starts without it.
    /// </summary>
    private async Task StartRemoteServerAsync(UserPreferences prefs)
    {
        try
        {
            await Services.GetRequiredService<RemoteServerController>().ApplyAsync(o => RemoteServerPreferences.ApplyTo(o, prefs));
        }
        catch (Exception ex)
        {
            Services.GetRequiredService<ILogger<App>>().LogError(ex, "The remote server did not start.");
        }
    }

    private static ServiceProvider Build(AppStorageProfile profile, PairingBlob? pairing)
    {
        var services = new ServiceCollection();
        Register(services, profile);
        // Remote mode (002 through Hosting): the paired server's library, playlists and plays in
        // place of the local ones.
        if (pairing is not null) services.AddRemoteMode(pairing);
        return services.BuildServiceProvider();
    }

    private static void Register(IServiceCollection services, AppStorageProfile profile)
    {
        services.AddLogging();
        services.AddHttpClient();

        // Hosting (006)
        services.AddPelvaZoStorage(profile);
        services.AddPelvaZoCredentialStorage();
        services.AddDesktopBackgroundTasks();
        services.AddFavoritesExportInfrastructure();
        services.AddPlaylistExportWriter();

        // Services (011) that the view models take; the Spotify connection is the stand-in.
        services.AddDesktopLibraryServices();
        services.AddSingleton<IDuplicateTrackDetectionService, TrackDuplicateDetectionService>();
        services.AddSingleton<ISpotifyConnectorService, UnconnectedSpotifyConnector>();
        services.AddSingleton<PlaylistAddWorkflow>();

        // Last.fm scrobbling (007): the hook watches the player through the observation source
        // that the playback controls report to.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<PlaybackObservationSource>();
        services.AddSingleton<IPlaybackObservationSource>(sp => sp.GetRequiredService<PlaybackObservationSource>());
        services.AddSingleton<ScrobblingPlaybackHook>();

        // The remote server (004) that the app hosts over its library and player; its token lives
        // in the credential store, its certificate and the certificate passwords in the app's folder.
        services.AddSingleton<ISecureTokenStore, CredentialStoreTokenStore>();
        services.AddSingleton<ICertificatePasswordStore>(
            new FileBackedCertificatePasswordStore(System.IO.Path.Combine(profile.AppDataPath, "remote-server-passwords.json")));
        services.AddSingleton(sp => new CertificateProvisioner(System.IO.Path.Combine(profile.AppDataPath, "remote-server.pfx"),
            sp.GetRequiredService<ICertificatePasswordStore>(), sp.GetRequiredService<ILogger<CertificateProvisioner>>()));
        services.AddSingleton<IHostPlayback>(sp => sp.GetRequiredService<PlaybackControlsViewModel>()
            .CreateHostPlayback(sp.GetRequiredService<IUiDispatcher>(), sp.GetRequiredService<IPlaylistService>()));
        services.AddPelvaZoRemoteServer();

        // Playback (010)
        services.AddSingleton<AudioOutputSettings>();
        services.AddSingleton<IWavePlayerFactory, WasapiPlayerFactory>();
        // In Remote mode the player reads the server's streams with the device token and pin.
        services.AddSingleton<IAudioPlayer>(sp => new AudioPlayer(sp.GetRequiredService<IWavePlayerFactory>(),
            sp.GetRequiredService<AudioOutputSettings>(), sp.GetService<RemoteClient>()?.Http));
        services.AddSingleton<INAudioOutputDeviceProvider, NAudioOutputDeviceProvider>();
        services.AddSingleton<IWaveformService, WaveformService>();

        // Windows services
        services.AddSingleton<IUiDispatcher, WpfUiDispatcher>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<NotificationService>();
        services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<NotificationService>());
        services.AddSingleton<MessageBoxConfirmationDialogService>();
        services.AddSingleton<IConfirmationDialogService, WindowsConfirmationDialogAdapter>();
        services.AddSingleton<IFileDialogService, WindowsFileDialogService>();
        services.AddSingleton<TrackColumnService>();
        services.AddSingleton<ITrackColumnService>(sp => sp.GetRequiredService<TrackColumnService>());
        services.AddSingleton<IUpdateService, UpdateService>();

        // View models and the main window
        services.AddSingleton<NowPlayingViewModel>();
        services.AddSingleton<PlaybackControlsViewModel>();
        services.AddSingleton<QueueViewModel>();
        services.AddSingleton<ViewModels.LibraryFilterViewModel>();
        services.AddSingleton<LibraryViewModel>();
        services.AddSingleton<PlaylistsViewModel>();
        services.AddSingleton<PlaylistEditorViewModel>();
        services.AddSingleton<ViewModels.NetworkViewModel>();
        services.AddTransient<SettingsViewModel>();
        // The screens the main window opens.
        services.AddTransient<ViewModels.ScanFoldersViewModel>();
        services.AddTransient<DapSyncViewModel>();
        services.AddTransient<ViewModels.FileOrganizationViewModel>();
        services.AddTransient<ViewModels.EqualizerViewModel>();
        services.AddTransient(sp => ActivatorUtilities.CreateInstance<ViewModels.TechnicalsViewModel>(sp, profile.LogDirectoryPath));
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();
    }
}
