using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Hosting;
using PelvaZo.Playback.NAudio;
using PelvaZo.Presentation.Columns;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.Storage;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Services;
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Views;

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
        var services = new ServiceCollection();
        Register(services, profile);
        Services = services.BuildServiceProvider();

        await splash.UpdateStatusAsync("Migrating the database", 2, steps);
        var factory = Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();
        await using (var db = await factory.CreateDbContextAsync())
        {
            await db.Database.MigrateAsync();
            await splash.UpdateStatusAsync("Loading your groove", 3, steps);
            var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync();
            Services.GetRequiredService<IThemeService>().ApplyTheme(prefs?.Theme ?? string.Empty);
        }

        await splash.UpdateStatusAsync("Ready to jam!", steps, steps);
        var window = Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
        splash.Close();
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

        // Playback (010)
        services.AddSingleton<AudioOutputSettings>();
        services.AddSingleton<IWavePlayerFactory, WasapiPlayerFactory>();
        services.AddSingleton<IAudioPlayer, AudioPlayer>();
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
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();
    }
}
