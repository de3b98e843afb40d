using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Stubs.MetadataApi;
using PelvaZo.Tests.Avalonia;
using PelvaZo.Tests.Client;
using PelvaZo.Tests.RemoteServer;
using PelvaZo.UI.Avalonia;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.Tests.Hosting;

/// <summary>
/// Jobs of the Linux desktop app's settings, scan and enrichment, through the services
/// AppComposition registers over a migrated database in a temporary folder. They run in the
/// HeadlessApp collection, apart from the parallel tests, since the container holds a LibVLC player;
/// the settings screen loads on the headless UI thread.
/// </summary>
[Collection(nameof(HeadlessApp))]
public sealed class DesktopSettingsAndScanJobsTests : IAsyncLifetime
{
    /// <summary>
    /// A fixed past anchor; the schedule test compares against it to see which anchors were reset.
    /// </summary>
    private static readonly DateTime OldAnchor = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Made per test instance, it is both the data and the settings folder of the storage profile,
    /// and DisposeAsync deletes it.
    /// </summary>
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-desktop-jobs-");
    private readonly MemoryCredentials _credentials = new();
    /// <summary>
    /// Left unbuilt so a test can add overrides before StartAsync builds it.
    /// </summary>
    private readonly ServiceCollection _collection = new();
    private WebApplication? _standIn;
    private ServiceProvider _services = null!;

    public DesktopSettingsAndScanJobsTests() =>
        AppComposition.Register(_collection, new AppStorageProfile("Test", _root.FullName, _root.FullName, string.Empty));

    public Task InitializeAsync() => Task.CompletedTask;

    private async Task StartAsync()
    {
        // Added after AppComposition's registrations, the in-memory credentials are the instance
        // resolved for IApiCredentialProvider.
        _collection.AddSingleton<IApiCredentialProvider>(_credentials);
        _services = _collection.BuildServiceProvider();
        // Migration runs on each new provider, so the tables exist before a test touches them.
        await AppComposition.MigrateDatabaseAsync(_services);
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private async Task<UserPreferences> PreferencesAsync(Action<UserPreferences>? change = null)
    {
        await using var db = await Get<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();
        // Takes the row with the lowest ID; FirstAsync throws if there is no row.
        var prefs = await db.UserPreferences.OrderBy(p => p.Id).FirstAsync();
        change?.Invoke(prefs);
        // With no change given, nothing is marked modified and the save writes nothing.
        await db.SaveChangesAsync();
        return prefs;
    }

    [Fact]
    public Task Saving_an_edited_schedule_restarts_its_clock_and_leaves_the_others() => HeadlessApp.OnUiThread(async () =>
    {
        await StartAsync();
        await PreferencesAsync(p =>
        {
            p.SimilarityComputationSchedule = "manual";
            // Both anchors start at the old value, so the test can tell which one saving resets.
            p.SimilarityComputationScheduleAnchorUtc = p.EnrichmentRescanScheduleAnchorUtc = OldAnchor;
        });
        var settings = Get<SettingsViewModel>();
        await settings.LoadAsync();
        // Taken before saving, it is the lower bound for the new anchor.
        var before = DateTime.UtcNow;

        settings.SimilarityComputationSchedule = "daily";
        settings.SimilarityComputationTime = "00:00";
        await settings.SaveCommand.ExecuteAsync(null);

        var prefs = await PreferencesAsync();
        // The edited schedule's anchor falls between the start of the save and now.
        Assert.InRange(prefs.SimilarityComputationScheduleAnchorUtc!.Value, before, DateTime.UtcNow);
        // The enrichment rescan schedule was not edited, so its anchor keeps the old value.
        Assert.Equal(OldAnchor, prefs.EnrichmentRescanScheduleAnchorUtc);
    });

    [Fact]
    public async Task A_scan_queues_the_tracks_it_adds_for_enrichment_only_while_auto_enrich_is_on()
    {
        await StartAsync();
        // The scan reads real WAV files that Sox generates in this folder.
        var music = Directory.CreateDirectory(Path.Combine(_root.FullName, "music")).FullName;
        Sox(Path.Combine(music, "first.wav"));
        var scanner = Get<ILibraryScanner>();
        var queue = Get<IEnrichmentQueueService>();

        await scanner.ScanFolderAsync(music);
        // With the migrated settings, the first scan queues its one added track.
        Assert.Equal(1, queue.RemainingCount);

        await PreferencesAsync(p => p.AutoEnrichOnScan = false);
        Sox(Path.Combine(music, "second.wav"));
        await scanner.ScanFolderAsync(music);
        // The count stays at one: the second track was added while auto-enrich was off and is not
        // queued.
        Assert.Equal(1, queue.RemainingCount);
    }

    [Fact]
    public async Task A_run_whose_sources_all_lack_their_keys_reports_no_attempt()
    {
        await StartAsync();
        // A unique title picks this run out from any others in the diagnostics.
        var title = "Unkeyed " + Guid.NewGuid().ToString("N");
        int trackId;
        await using (var db = await Get<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
        {
            var folder = new LibraryFolder { FolderName = "Music", FolderPath = _root.FullName, IsEnabled = true };
            var track = new Track { LibraryFolder = folder, FilePath = Path.Combine(_root.FullName, "a.mp3"), Title = title, Artist = "Nocturne Trio" };
            db.Tracks.Add(track);
            await db.SaveChangesAsync();
            trackId = track.Id;
        }

        // The new in-memory credentials hold no keys for any source.
        await Get<IMetadataEnrichmentService>().EnrichTrackAsync(trackId);

        var run = Get<IEnrichmentDiagnosticsService>().GetSnapshot().RecentRuns.Single(r => r.TrackTitle == title);
        // A run with nothing it could try reports zero attempted sources and the outcome no_data.
        Assert.Equal((0, "no_data"), (run.AttemptedSourceCount, run.Outcome));
    }

    [Fact]
    public async Task The_key_tests_reach_the_metadata_services_at_the_addresses_Hosting_gives_their_clients()
    {
        _standIn = MetadataApiServer.Build(["--urls", $"http://127.0.0.1:{RemoteServerHostTests.FreePort()}"], new Catalogue(
            new CatalogueKeys("lastfm-key", "lastfm-secret", "discogs-token", "audiodb-key"), new LastFmAccount("listener", 1262304000)));
        await _standIn.StartAsync();
        // Urls holds the single address passed with --urls, used below as the base of each client.
        var address = _standIn.Urls.Single();
        // In place of the PELVAZO_*_BASE_URL variables, which the process shares with other tests.
        _collection.AddHttpClient("LastFm", c => c.BaseAddress = new Uri(address + "/lastfm/2.0/"));
        // Registered after AppComposition, these configurations run later and so set the base
        // address the clients end up with.
        _collection.AddHttpClient("Discogs", c => c.BaseAddress = new Uri(address + "/discogs/"));
        _collection.AddHttpClient("TheAudioDb", c => c.BaseAddress = new Uri(address + "/theaudiodb/api/v1/json/"));
        // Runs after the overrides because it builds the provider from the collection.
        await StartAsync();
        var settings = Get<SettingsViewModel>();

        // Sets all three keys, runs each connection test in turn and returns the three result
        // texts.
        async Task<(string, string, string)> TestAsync(string lastFm, string discogs, string audioDb)
        {
            (settings.LastFmApiKey, settings.DiscogsToken, settings.TheAudioDbApiKey) = (lastFm, discogs, audioDb);
            await settings.TestLastFmCommand.ExecuteAsync(null);
            await settings.TestDiscogsCommand.ExecuteAsync(null);
            await settings.TestTheAudioDbCommand.ExecuteAsync(null);
            return (settings.LastFmTestResult, settings.DiscogsTestResult, settings.TheAudioDbTestResult);
        }

        Assert.Equal(("Connected successfully.", "Connected successfully.", "Connected successfully."),
            await TestAsync("lastfm-key", "discogs-token", "audiodb-key"));
        // Wrong keys get each service's own failure status: 403 for the first, 401 for the other
        // two.
        Assert.Equal(("Failed: HTTP 403", "Failed: HTTP 401", "Failed: HTTP 401"), await TestAsync("wrong", "wrong", "wrong"));
    }

    private static void Sox(string path)
    {
        // Writes a 0.4-second mono 330 Hz sine at 22,050 samples per second to path; a non-zero
        // exit code fails the test.
        using var sox = Process.Start("sox", ["-n", "-r", "22050", "-c", "1", path, "synth", "0.4", "sine", "330"]);
        sox.WaitForExit();
        Assert.Equal(0, sox.ExitCode);
    }

    public async Task DisposeAsync()
    {
        // _services is still null when a test never reached StartAsync.
        if (_services is not null) await _services.DisposeAsync();
        if (_standIn is not null) await _standIn.DisposeAsync();
        // Pooled SQLite connections are cleared so the folder holding the database file can be
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _root.Delete(recursive: true);
    }
}
