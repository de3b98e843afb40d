using Avalonia.Headless;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Storage;
using PelvaZo.Stubs.AiChat;
using PelvaZo.Tests.RemoteServer;
using PelvaZo.UI.Avalonia;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// The desktop app composed as App does it, on a temporary storage folder and one headless
/// session; the collection (every test that uses the session) runs alone, after the parallel ones.
/// </summary>
[CollectionDefinition(nameof(HeadlessApp), DisableParallelization = true)]
public sealed class HeadlessApp : IAsyncDisposable
{
    // Avalonia allows one headless session a process: the one AppStartTests starts.
    private static HeadlessUnitTestSession Session => AppStartTests.Session;
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-app-");

    public ServiceProvider Services { get; private set; } = null!;
    public string Folder => _root.FullName;

    /// <summary>Runs on the headless UI thread; the awaited result carries a failure back.</summary>
    public static Task OnUiThread(Func<Task> body) =>
        Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    public async Task StartAsync()
    {
        Services = AppComposition.Build(new AppStorageProfile("Test", Folder, Folder, string.Empty));
        Services.GetRequiredService<DevelopmentStorageBootstrapper>().EnsureInitialized();
        await AppComposition.MigrateDatabaseAsync(Services);
    }

    public async Task<Track[]> AddTracksAsync(params Track[] tracks)
    {
        await using var db = await Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();
        var folder = new LibraryFolder { FolderName = "Music", FolderPath = Folder, IsEnabled = true };
        foreach (var track in tracks)
        {
            track.LibraryFolder = folder;
            if (string.IsNullOrEmpty(track.FilePath)) track.FilePath = Path.Combine(Folder, track.Title + ".flac");
            track.CreatedAt = track.UpdatedAt = DateTime.UtcNow;
            db.Tracks.Add(track);
        }
        await db.SaveChangesAsync();
        return tracks;
    }

    /// <summary>
    /// Starts the AI stand-in and makes it the app's Ollama provider in the first preferences row,
    /// with what <paramref name="alsoSet"/> changes there too.
    /// </summary>
    public async Task<WebApplication> StartAiStandInAsync(Action<UserPreferences>? alsoSet = null)
    {
        var ai = AiChatServer.Build(["--urls", $"http://127.0.0.1:{RemoteServerHostTests.FreePort()}"]);
        await ai.StartAsync();
        await using var db = await Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();
        var prefs = await db.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync();
        if (prefs is null)
            db.UserPreferences.Add(prefs = new UserPreferences { Id = 1 });
        (prefs.SemanticTagProvider, prefs.OllamaBaseUrl, prefs.OllamaMetadataSuggestionModel) = ("ollama", ai.Urls.Single(), "stand-in");
        alsoSet?.Invoke(prefs);
        await db.SaveChangesAsync();
        return ai;
    }

    /// <summary>Waits up to ten seconds on the UI thread for the condition.</summary>
    public static async Task<bool> WaitForAsync(Func<bool> condition)
    {
        for (var wait = 0; wait < 200 && !condition(); wait++) await Task.Delay(50);
        return condition();
    }

    public async ValueTask DisposeAsync()
    {
        // The container holds controls' collections, so it is disposed on the UI thread.
        if (Services is not null) await OnUiThread(async () => await Services.DisposeAsync());
        await DeleteFolderAsync(_root);
    }

    /// <summary>
    /// Deletes a test's app folder; work the app started (a Favorites pass, a reload it asked the
    /// UI thread for) may still open the database there for a moment after the container is gone.
    /// </summary>
    public static async Task DeleteFolderAsync(DirectoryInfo folder)
    {
        for (var attempt = 0; ; attempt++)
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { folder.Delete(recursive: true); return; }
            catch (IOException) when (attempt < 20) { await Task.Delay(100); }
        }
    }
}
