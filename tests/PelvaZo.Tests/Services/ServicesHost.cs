/*
 * Builds a service provider over a SQLite file in a fresh temp folder, migrates it and adds one
 * library folder row before handing the host to a test. Tests add the services they exercise
 * through the extra callback, write rows with AddTrackAsync and AddDynamicPlaylistAsync, and
 * resolve services with Get. AddTrackAsync depends on the folder row that CreateAsync seeds.
 * Disposal tears down the provider, clears the file's connection pool and removes the folder, in
 * that order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Services.Playback;
using PelvaZo.Services.Playlists;
using PelvaZo.Services.SimilarityEngine;

namespace PelvaZo.Tests.Services;

/// <summary>
/// A migrated SQLite database in a temp folder and the service registrations pelvazo-remote's
/// start makes, plus helpers that write library rows.
/// </summary>
internal sealed class ServicesHost : IAsyncDisposable
{
    /// <summary>
    /// Counts the tracks written through this host so each gets its own file name: track1.mp3,
    /// track2.mp3 and so on.
    /// </summary>
    private int _files;

    private ServicesHost(string folder, ServiceProvider services)
    {
        Folder = folder;
        Services = services;
    }

    public string Folder { get; }
    public ServiceProvider Services { get; }
    public IDbContextFactory<PelvaZoDbContext> Db => Get<IDbContextFactory<PelvaZoDbContext>>();
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<ServicesHost> CreateAsync(Action<IServiceCollection>? extra = null)
    {
        // A unique folder per host keeps tests that run at the same time on separate database
        // files.
        var folder = Directory.CreateTempSubdirectory("pelvazo-services-").FullName;
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDbContextFactory<PelvaZoDbContext>(
            o => o.UseSqlite($"DataSource={Path.Combine(folder, "library.db")}"), ServiceLifetime.Singleton);
        services.AddSingleton<ITagNormalizationService, TagNormalizationService>();
        services.AddSingleton<SeedProfileBuilder>();
        services.AddSingleton<SimilarityCalculator>();
        services.AddSingleton<IShuffleStrategy, CryptoShuffleStrategy>();
        services.AddSingleton<IAiPlaylistCurationService, AiPlaylistCurationService>();
        services.AddSingleton<IPlaylistGeneratorService, PlaylistGeneratorService>();
        services.AddSingleton<ILocalArtworkResolver, LocalArtworkResolver>();
        // Runs after the base registrations, so a test adds the service under test alongside them.
        extra?.Invoke(services);
        var host = new ServicesHost(folder, services.BuildServiceProvider());
        await using var db = await host.Db.CreateDbContextAsync();
        // Migration runs before the host is returned, so every helper finds the schema in place.
        await db.Database.MigrateAsync();
        db.LibraryFolders.Add(new LibraryFolder { FolderName = "Music", FolderPath = folder, IsEnabled = true });
        await db.SaveChangesAsync();
        return host;
    }

    /// <summary>Tags are "name" or "name:confidence" (confidence 80 when left out).</summary>
    public async Task<Track> AddTrackAsync(
        string artist, string title, int? year = null, string[]? genres = null, string[]? moods = null,
        int? bpm = null, string[]? instruments = null, int playCount = 0, bool isLive = false)
    {
        await using var db = await Db.CreateDbContextAsync();
        var track = new Track
        {
            LibraryFolderId = await db.LibraryFolders.Select(f => f.Id).FirstAsync(),
            FilePath = Path.Combine(Folder, $"track{++_files}.mp3"),
            Artist = artist,
            Title = title,
            Year = year,
            Bpm = bpm,
            PlayCount = playCount,
            IsLive = isLive,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };
        foreach (var (name, confidence) in Parse(genres))
            track.Genres.Add(new TrackGenre { Genre = name, Confidence = confidence, IsPrimary = track.Genres.Count == 0, Source = "test" });
        foreach (var (name, confidence) in Parse(moods))
            track.Moods.Add(new TrackMood { Mood = name, Confidence = confidence, Source = "test" });
        foreach (var (name, confidence) in Parse(instruments))
            track.Instruments.Add(new TrackInstrument { Instrument = name, Confidence = confidence, Source = "test" });
        db.Tracks.Add(track);
        await db.SaveChangesAsync();
        return track;
    }

    public async Task<Playlist> AddDynamicPlaylistAsync(string name, Action<DynamicPlaylistConfig> configure)
    {
        await using var db = await Db.CreateDbContextAsync();
        var playlist = new Playlist
        {
            Name = name,
            PlaylistType = PlaylistTypes.Dynamic,
            SortOrder = "manual",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            DynamicConfig = new DynamicPlaylistConfig
            {
                ResultLimit = 10,
                WeightGenre = 1,
                WeightMood = 1,
                WeightEra = 1,
                WeightTempo = 1,
                AiMatchingMode = "Off",
            },
        };
        // The callback runs before the Add, so whatever it changes on the defaults is saved.
        configure(playlist.DynamicConfig);
        db.Playlists.Add(playlist);
        await db.SaveChangesAsync();
        return playlist;
    }

    /// <summary>
    /// "Rock:60" gives ("Rock", 60) and "Jazz" gives ("Jazz", 80). A tag with more than one colon
    /// keeps its whole text at 80, and a non-numeric confidence makes int.Parse throw.
    /// </summary>
    private static IEnumerable<(string Name, int Confidence)> Parse(string[]? tags) =>
        (tags ?? []).Select(t => t.Split(':') is [var n, var c] ? (n, int.Parse(c)) : (t, 80));

    public async ValueTask DisposeAsync()
    {
        // The provider is disposed before the pool is cleared and the folder deleted, so no open
        // connection holds the database file. A delete that still fails with IOException is
        // ignored rather than failing the test.
        await Services.DisposeAsync();
        SqlitePool.Clear(Path.Combine(Folder, "library.db"));
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
