using Avalonia.Headless;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.Storage;
using PelvaZo.UI.Avalonia;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// The desktop app's start as App does it, on a temporary storage folder and Avalonia's headless
/// platform: the composition root, the storage bootstrapper and the migration, then the main
/// window and the settings screen.
/// </summary>
[Collection(nameof(HeadlessApp))]
public sealed class AppStartTests : IAsyncLifetime
{
    internal static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(AppStartTests).Assembly);
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-app-");
    private ServiceProvider _services = null!;

    /// <summary>Runs on the headless UI thread; the awaited result carries a failure back.</summary>
    private static Task OnUiThread(Func<Task> body) =>
        Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    public Task InitializeAsync() => OnUiThread(async () =>
    {
        _services = AppComposition.Build(new AppStorageProfile("Test", _root.FullName, _root.FullName, string.Empty));
        _services.GetRequiredService<DevelopmentStorageBootstrapper>().EnsureInitialized();
        await AppComposition.MigrateDatabaseAsync(_services);
        await AppComposition.StartAsync(_services);
    });

    [Fact]
    public Task The_app_starts_on_a_migrated_database_and_opens_its_main_window() => OnUiThread(async () =>
    {
        await using var db = await _services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());

        var window = _services.GetRequiredService<MainWindow>();
        window.Show();

        Assert.Same(_services.GetRequiredService<MainWindowViewModel>(), window.DataContext);
        // The player's observations reach the scrobbling hook through one source.
        Assert.Same(_services.GetRequiredService<PlaybackObservationSource>(), _services.GetRequiredService<IPlaybackObservationSource>());
        Assert.NotNull(_services.GetRequiredService<ScrobblingPlaybackHook>());
        window.Close();
    });

    [Fact]
    public Task Settings_saved_in_the_settings_screen_are_what_it_loads_next_time() => OnUiThread(async () =>
    {
        var first = _services.GetRequiredService<SettingsViewModel>();
        await first.LoadAsync();
        first.NotifyOnError = false;
        first.DefaultRepeatModeDisplay = "One";
        first.EnrichmentRescanSchedule = "weekly";
        first.MusicBrainzEnabled = false;
        Assert.True(first.IsDirty);
        await first.SaveCommand.ExecuteAsync(null);

        var second = _services.GetRequiredService<SettingsViewModel>();
        await second.LoadAsync();

        Assert.False(second.NotifyOnError);
        Assert.Equal("One", second.DefaultRepeatModeDisplay);
        Assert.Equal("weekly", second.EnrichmentRescanSchedule);
        Assert.False(second.MusicBrainzEnabled);
        Assert.False(second.IsDirty);
    });

    [Fact]
    public Task Typing_in_the_search_box_narrows_the_track_list_on_the_ui_thread() => OnUiThread(async () =>
    {
        await using (var db = await _services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
        {
            var folder = new LibraryFolder { FolderName = "Music", FolderPath = _root.FullName, IsEnabled = true };
            foreach (var title in new[] { "Low Tide", "Silver Fjord" })
                db.Tracks.Add(new Track { LibraryFolder = folder, FilePath = Path.Combine(_root.FullName, title + ".flac"), Title = title, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // Heard before the grid's own handler, which throws on a change from another thread and
        // so leaves the grid showing the old list.
        var library = _services.GetRequiredService<LibraryViewModel>();
        var changedOffUiThread = false;
        library.Tracks.CollectionChanged += (_, _) => changedOffUiThread |= !global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess();
        var window = _services.GetRequiredService<MainWindow>();
        window.Show();
        await library.LoadTracksAsync();

        library.SearchText = "tide";
        for (var wait = 0; wait < 50 && library.Tracks.Count != 1; wait++) await Task.Delay(100);
        Assert.Equal("Low Tide", Assert.Single(library.Tracks).Title);
        Assert.False(changedOffUiThread);
        window.Close();
    });

    public async Task DisposeAsync()
    {
        // The container holds controls' collections, so it is disposed on the UI thread.
        await OnUiThread(async () => await _services.DisposeAsync());
        await HeadlessApp.DeleteFolderAsync(_root);
    }
}
