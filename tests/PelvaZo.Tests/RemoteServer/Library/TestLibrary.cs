/*
 * Builds a small library on disk by running ffmpeg and sox, then migrates a fresh SQLite database
 * under data/ and scans the music folder into it. The layout is two tagged FLACs plus cover.png
 * under Nocturne Trio/Night Drive, and one MP3 with art.jpg embedded under Sol & Luna/Daybreak. An
 * untagged hum.flac sits in Loose. After the scan, one context adds the mood, subgenre, theme,
 * instrument, vocal, production and similarity rows that the route tests count. Run throws with
 * the tool's stderr when a tool exits nonzero, so a missing or failing tool stops the build.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Hosting;

namespace PelvaZo.Tests.RemoteServer.Library;

/// <summary>
/// A library the way the desktop makes one: tagged audio files made with ffmpeg and sox (folder
/// art for one album, embedded art for another), scanned by the LibraryScanner into
/// &lt;data&gt;/pelvazo.db, plus the mood, subgenre, theme, instrument, vocal, production and
/// similarity rows the scan does not write.
/// </summary>
public static class TestLibrary
{
    /// <summary>
    /// Shared with the tests through using static. The &amp; in Rock makes routes exercise
    /// percent-encoding.
    /// </summary>
    public const string Jazz = "Nocturne Trio", Rock = "Sol & Luna", JazzAlbum = "Night Drive", RockAlbum = "Daybreak";

    /// <summary>Makes music/ and data/ under root; returns the music folder.</summary>
    public static async Task<string> BuildAsync(string root, int longSeconds = 300)
    {
        var music = Path.Combine(root, "music");
        var jazz = Directory.CreateDirectory(Path.Combine(music, Jazz, JazzAlbum)).FullName;
        var rock = Directory.CreateDirectory(Path.Combine(music, Rock, RockAlbum)).FullName;
        var loose = Directory.CreateDirectory(Path.Combine(music, "Loose")).FullName;
        // A single 8x8 blue frame serves as the jazz album's folder art.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=c=blue:s=8x8", "-frames:v", "1", Path.Combine(jazz, "cover.png"));
        Tagged(Path.Combine(jazz, "01 Night Drive.flac"), 440, 2, "Night Drive", Jazz, JazzAlbum, "Jazz", 1, 2001);
        Tagged(Path.Combine(jazz, "02 Blue Hour.flac"), 550, 2, "Blue Hour", Jazz, JazzAlbum, "Jazz", 2, 2001);
        // Kept beside music/ rather than in it, and the tests read it back through ...
        var art = Path.Combine(root, "art.jpg");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=c=red:s=8x8", "-frames:v", "1", art);
        // Two inputs are mapped. -c:v copy stores the JPEG unchanged as the MP3's picture, so the
        // artwork routes can return its exact bytes.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=660:duration=2", "-i", art, "-map", "0", "-map", "1",
            "-c:v", "copy", "-id3v2_version", "3", "-metadata", "title=Sunrise", "-metadata", $"artist={Rock}",
            "-metadata", $"album={RockAlbum}", "-metadata", "genre=Rock", "-metadata", "track=1", "-metadata", "date=2010",
            Path.Combine(rock, "01 Sunrise.mp3"));
        // Long enough that a transcode of it outlasts the socket buffers, small as 8-bit FLAC.
        Run("sox", "-n", "-r", "8000", "-c", "1", "-b", "8", Path.Combine(loose, "hum.flac"), "synth", longSeconds.ToString(), "sine", "500");

        var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        // The profile points both of its storage paths at data/, where the server later finds
        // pelvazo.db.
        await using var services = new ServiceCollection().AddLogging()
            .AddPelvaZoStorage(new AppStorageProfile("Test", data, data, string.Empty))
            .BuildServiceProvider();
        var factory = services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();
        // The schema must exist before the scanner writes tracks.
        await using (var db = await factory.CreateDbContextAsync())
            await db.Database.MigrateAsync();
        await services.GetRequiredService<ILibraryScanner>().ScanFolderAsync(music);

        await using (var db = await factory.CreateDbContextAsync())
        {
            // Keyed by title, so the rows below find their tracks by name.
            var tracks = await db.Tracks.ToDictionaryAsync(t => t.Title!);
            // Each mood row uses confidence 90 and source test. Blue Hour gets two moods, so its
            // mood filters and facets differ from Night Drive's.
            void Mood(string title, string mood) => db.TrackMoods.Add(new TrackMood { TrackId = tracks[title].Id, Mood = mood, Confidence = 90, Source = "test" });
            Mood("Night Drive", "Calm");
            Mood("Blue Hour", "Calm");
            Mood("Blue Hour", "Melancholic");
            Mood("Sunrise", "Energetic");
            db.TrackSubgenres.Add(new TrackSubgenre { TrackId = tracks["Night Drive"].Id, Subgenre = "Cool Jazz", Confidence = 80, Source = "test" });
            db.TrackThemes.Add(new TrackTheme { TrackId = tracks["Night Drive"].Id, Theme = "Night", Confidence = 80, Source = "test" });
            db.TrackInstruments.Add(new TrackInstrument { TrackId = tracks["Night Drive"].Id, Instrument = "Piano", Confidence = 80, Source = "test" });
            // This is the only vocal row, so Female is the one vocal type value.
            db.TrackVocalCharacteristics.Add(new TrackVocalCharacteristics { TrackId = tracks["Night Drive"].Id, VocalGender = "Female", VocalStyle = "Breathy" });
            db.TrackProductionStyles.Add(new TrackProductionStyle { TrackId = tracks["Night Drive"].Id, ProductionStyle = "Lo-fi" });
            // This single pair at a score of 87 is the whole similarity cache.
            db.SongSimilarityCache.Add(new SongSimilarityCache
            {
                TrackAId = tracks["Night Drive"].Id, TrackBId = tracks["Blue Hour"].Id, OverallSimilarityScore = 87, CacheVersion = 4, ComputedAt = DateTime.UtcNow,
            });
            await db.SaveChangesAsync();
        }
        // Pooled connections from this process are released before the server opens the file.
        SqlitePool.Clear(Path.Combine(data, "pelvazo.db"));
        return music;
    }

    /// <summary>
    /// Writes a sine of the given pitch and length with the given tags, and ffmpeg picks the format
    /// from the path's extension.
    /// </summary>
    private static void Tagged(string path, int hz, int seconds, string title, string artist, string album, string genre, int track, int year) =>
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", $"sine=frequency={hz}:duration={seconds}", "-metadata", $"title={title}",
            "-metadata", $"artist={artist}", "-metadata", $"album={album}", "-metadata", $"genre={genre}",
            "-metadata", $"track={track}", "-metadata", $"date={year}", path);

    public static void Run(string program, params string[] args)
    {
        // Only stderr is redirected, and it is read to the end before the wait so a full pipe
        // cannot stall the tool.
        var start = new ProcessStartInfo(program) { RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{program} failed: {error}");
    }
}
