using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Hosting;
using PelvaZo.Services.Connectivity;
using PelvaZo.Stubs.MetadataApi;
using PelvaZo.Tests.Client;
using PelvaZo.Tests.RemoteServer;
using PelvaZo.Tests.Services;
using PelvaZo.UI.Avalonia;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.Tests.Hosting;

/// <summary>
/// The jobs that call Last.fm, Discogs, TheAudioDB and MusicBrainz, with the services
/// AddDesktopBackgroundTasks registers and their HTTP clients pointed at the stand-in by the
/// environment variables Hosting reads.
/// </summary>
public sealed class MetadataApiStandInTests : IAsyncLifetime
{
    private static readonly string[] Variables = ["PELVAZO_LASTFM_API_BASE_URL", "PELVAZO_LASTFM_SCROBBLING_BASE_URL",
        "PELVAZO_DISCOGS_API_BASE_URL", "PELVAZO_THEAUDIODB_API_BASE_URL", "PELVAZO_MUSICBRAINZ_API_BASE_URL"];

    private readonly MemoryCredentials _credentials = new();
    private WebApplication _standIn = null!;
    private ServicesHost _host = null!;

    public async Task InitializeAsync()
    {
        // The catalogue's keys, account name, artist id and tags are the values the tests compare
        // against.
        _standIn = MetadataApiServer.Build(["--urls", $"http://127.0.0.1:{RemoteServerHostTests.FreePort()}"], new Catalogue(
            new CatalogueKeys("lastfm-key", "lastfm-secret", "discogs-token", "audiodb-key"), new LastFmAccount("listener", 1262304000),
            [new CatalogueArtist("Nocturne Trio", "5b11f4ce-a62d-471e-81fc-a69a8278c7da", "GB", "jazz trio")],
            [new CatalogueAlbum("Nocturne Trio", "Night Sessions", 1995, ["Jazz", "Funk / Soul"], ["Soul-Jazz"])],
            [new CatalogueTrack("Nocturne Trio", "Blue Hour", "Night Sessions", Tags: [new("soul jazz", 100), new("late night", 55)],
                Genre: "Soul Jazz", Mood: "Relaxed")]));
        await _standIn.StartAsync();
        // Read after StartAsync, when the single listening address is known.
        var address = _standIn.Urls.Single();
        // Each variable gets the address plus its service's prefix; for example the Discogs one
        // ends in /discogs/, and both Last.fm variables take the default /lastfm/2.0/.
        foreach (var variable in Variables)
            Environment.SetEnvironmentVariable(variable, address + variable switch
            {
                "PELVAZO_DISCOGS_API_BASE_URL" => "/discogs/",
                "PELVAZO_THEAUDIODB_API_BASE_URL" => "/theaudiodb/api/v1/json/",
                "PELVAZO_MUSICBRAINZ_API_BASE_URL" => "/musicbrainz/ws/2/",
                _ => "/lastfm/2.0/",
            });
        // Created only after the variables are set, with the shared credentials and a connectivity
        // service registered beside the background tasks.
        _host = await ServicesHost.CreateAsync(s => s.AddDesktopBackgroundTasks()
            .AddSingleton<IApiCredentialProvider>(_credentials).AddSingleton<IConnectivityService, ConnectivityService>());
    }

    [Fact]
    public async Task Enriching_a_track_stores_each_keyed_sources_proposal_and_skips_the_source_without_its_key()
    {
        _credentials.StoreCredential("MusicPlayer:LastFm", "apikey", "lastfm-key");
        // No TheAudioDB key is stored, although the catalogue has one.
        _credentials.StoreCredential("MusicPlayer:Discogs", "token", "discogs-token");
        var track = await _host.AddTrackAsync("Nocturne Trio", "Blue Hour", 1994, ["Jazz"]);
        await using (var db = await _host.Db.CreateDbContextAsync())
        {
            // Proposals wait for review only with auto-accept off (on by default).
            (await db.UserPreferences.SingleAsync()).EnableMetadataAutoAccept = false;
            await db.SaveChangesAsync();
        }
        var enrichment = _host.Get<IMetadataEnrichmentService>();

        await enrichment.EnrichTrackAsync(track.Id);

        var pending = await enrichment.GetPendingEnrichmentsAsync(track.Id);
        // Order sorts the source names, so the check does not depend on the order the proposals
        // come back in.
        Assert.Equal(["discogs", "lastfm"], pending.Select(p => p.Source).Order());
        // Only the Last.fm proposal is applied, so the genre and mood checks below come from it.
        await enrichment.ApplyApprovedEnrichmentAsync(pending.Single(p => p.Source == "lastfm").EnrichmentId);
        await using var check = await _host.Db.CreateDbContextAsync();
        var stored = await check.Tracks.Include(t => t.Genres).Include(t => t.Moods).SingleAsync(t => t.Id == track.Id);
        // The track's two catalogue tags land in different places: soul jazz among the genres,
        // which still hold the track's Jazz, and late night as the only mood.
        Assert.Contains("soul jazz", stored.Genres.Select(g => g.Genre));
        Assert.Equal(["late night"], stored.Moods.Select(m => m.Mood));
        // The diagnostics list every source timed in this process; the skipped one made no attempt.
        var attempts = _host.Get<IEnrichmentDiagnosticsService>().GetSnapshot().Sources
            .Where(s => s.SuccessCount + s.NoResultCount + s.FailureCount > 0);
        // Each attempted source counts exactly one success; the long literals match SuccessCount's
        // type.
        Assert.Equal([("discogs", 1L), ("lastfm", 1L)], attempts.Select(s => (s.SourceName, s.SuccessCount)));
    }

    [Fact]
    public async Task An_artist_lookup_finds_the_catalogues_spelling_of_the_name()
    {
        // The query differs from the catalogue's name in case and in its doubled space, yet
        // exactly one candidate must come back.
        var candidate = Assert.Single(await _host.Get<IArtistCorrectionService>().LookupCandidatesAsync("nocturne  trio"));

        Assert.Equal(("5b11f4ce-a62d-471e-81fc-a69a8278c7da", "Nocturne Trio", "GB"), (candidate.Id, candidate.Name, candidate.Country));
    }

    [Fact]
    public async Task A_connected_Last_fm_account_receives_a_scrobbled_play()
    {
        var accounts = _host.Get<ILastFmAccountSessionService>();
        await accounts.BeginAuthenticationAsync("lastfm-key", "lastfm-secret");
        await accounts.CompleteAuthenticationAsync();
        await accounts.SaveSettingsAsync(true);
        Assert.Equal("listener", accounts.State.Username);

        var heard = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        await _host.Get<ILastFmScrobblingService>().ScrobbleAsync(
            new LastFmOwnedPlay(accounts.State.CollectionContext!, "Nocturne Trio", "Blue Hour", heard, "Night Sessions", DurationSeconds: 200));

        using var http = new HttpClient();
        var received = await http.GetFromJsonAsync<Scrobble[]>(_standIn.Urls.Single() + "/scrobbles");
        Assert.Equal([new Scrobble("Nocturne Trio", "Blue Hour", "Night Sessions", 1_700_000_000, 200)], received);
        // Nothing is left queued once the play has been delivered.
        Assert.Equal(0, await _host.Get<ILastFmScrobblingService>().GetPendingCountAsync());
    }

    [Fact]
    public async Task The_desktop_settings_show_the_Last_fm_delivery_of_the_connected_account()
    {
        var root = Directory.CreateTempSubdirectory("pelvazo-settings-lastfm-");
        var collection = new ServiceCollection();
        AppComposition.Register(collection, new AppStorageProfile("Test", root.FullName, root.FullName, string.Empty));
        collection.AddSingleton<IApiCredentialProvider>(_credentials);
        await using (var services = collection.BuildServiceProvider())
        {
            await AppComposition.MigrateDatabaseAsync(services);
            var accounts = services.GetRequiredService<ILastFmAccountSessionService>();
            await accounts.BeginAuthenticationAsync("lastfm-key", "lastfm-secret");
            await accounts.CompleteAuthenticationAsync();
            await accounts.SaveSettingsAsync(true);

            var settings = services.GetRequiredService<SettingsViewModel>();
            await settings.RefreshLastFmQueueCommand.ExecuteAsync(null);

            // The exact text the settings view shows once the account is connected and no delivery
            // has been tried.
            Assert.Equal("Automatic delivery ready. No queue attempt recorded this session.", settings.LastFmDeliveryStatus);
        }
        SqlitePool.Clear(Path.Combine(root.FullName, "pelvazo.db"));
        root.Delete(recursive: true);
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _standIn.DisposeAsync();
        foreach (var variable in Variables)
            Environment.SetEnvironmentVariable(variable, null);
    }
}
