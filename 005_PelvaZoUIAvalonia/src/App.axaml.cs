using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.Storage;
using PelvaZo.UI.Avalonia.Services;
using PelvaZo.UI.Avalonia.Views;

namespace PelvaZo.UI.Avalonia;

public partial class App : Application
{
    /// <summary>
    /// The application's service provider; views that are built by XAML resolve their services
    /// here. Null until startup has built the container.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var splash = new SplashWindow();
            desktop.MainWindow = splash;
            splash.Opened += async (_, _) =>
            {
                await StartAsync(splash);
                var window = Services.GetRequiredService<MainWindow>();
                desktop.MainWindow = window;
                window.Show();
                splash.Close();
                // After the window, so the player that the server's playback routes drive is built.
                await AppComposition.StartRemoteServerAsync(Services);
            };
            splash.Show();
            desktop.Exit += (_, _) => AppComposition.StopRemoteServer(Services);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builds the container on the storage profile, prepares the storage and the database, and
    /// applies the saved theme.
    /// </summary>
    private static async Task StartAsync(SplashWindow splash)
    {
        const int steps = 6;
        await splash.UpdateStatusAsync("Configuring services", 1, steps);
        var profile = AppStorageProfileResolver.Resolve(AppContext.BaseDirectory);
        Services = AppComposition.Build(profile);
        CrashLog.Directory = profile.LogDirectoryPath;

        await splash.UpdateStatusAsync("Preparing storage", 3, steps);
        Services.GetRequiredService<DevelopmentStorageBootstrapper>().EnsureInitialized();

        await splash.UpdateStatusAsync("Migrating the database", 5, steps);
        await AppComposition.MigrateDatabaseAsync(Services);

        // In Remote mode the services are composed again over the stored pairing.
        if (await AppComposition.ReadRemoteConnectionAsync(Services) is { } remote)
        {
            await ((ServiceProvider)Services).DisposeAsync();
            Services = AppComposition.Build(profile, remote);
        }
        await AppComposition.StartAsync(Services);

        await splash.UpdateStatusAsync("Loading the library", 6, steps);
        // The theme saved in the preferences; a blank or unknown one falls back to dark.
        await using var db = await Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();
        var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync();
        Services.GetRequiredService<IThemeService>().ApplyTheme(prefs?.Theme ?? string.Empty);
    }
}
