/*
 * Drives the library scanner through the services AddPelvaZoStorage registers, using the ffmpeg
 * and sox programs on PATH to make real audio files under a temporary root. The constructor builds
 * the provider over the data folder and migrates the database. Each test writes files, runs
 * ScanFolderAsync or RescanFolderAsync, and reads the results back through a new context from the
 * same factory. Only what the scanner saved is checked.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Hosting;

namespace PelvaZo.Tests.Hosting;

/// <summary>
/// The library scan as the desktop wires it (AddPelvaZoStorage), over audio files made with
/// ffmpeg and sox in a temporary folder.
/// </summary>
public sealed class LibraryScanTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own root, database and
    /// music folder.
    /// </summary>
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-scan-");
    private readonly string _music;
    private readonly ServiceProvider _services;

    public LibraryScanTests()
    {
        // One call creates music/disc together with its parent. Taking Parent makes _music the
        // music folder, e.g. root/music, with disc already there for the nested file.
        _music = Directory.CreateDirectory(Path.Combine(_root.FullName, "music", "disc")).Parent!.FullName;
        var data = Directory.CreateDirectory(Path.Combine(_root.FullName, "data")).FullName;
        _services = new ServiceCollection().AddLogging()
            .AddPelvaZoStorage(new AppStorageProfile("Test", data, data, string.Empty))
            .BuildServiceProvider();
        // The schema must exist before any test opens a context; this context only migrates and is
        // disposed at once.
        using var db = Factory.CreateDbContext();
        db.Database.Migrate();
    }

    private IDbContextFactory<PelvaZoDbContext> Factory =>
        _services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();

    [Fact]
    public async Task Scan_writes_one_track_per_audio_file_with_its_tags()
    {
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=0.4",
            "-metadata", "title=First Song", "-metadata", "artist=Test Artist", "-metadata", "album=Test Album",
            "-metadata", "genre=Jazz", "-metadata", "track=2", "-metadata", "date=2001",
            Path.Combine(_music, "first.flac"));
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=660:duration=0.4",
            "-metadata", "title=Second Song", "-metadata", "artist=Other Artist", Path.Combine(_music, "disc", "second.mp3"));
        // With no tags, this file's expected title is untagged, its name without the extension.
        Run("sox", "-n", "-r", "22050", "-c", "1", Path.Combine(_music, "untagged.wav"), "synth", "0.4", "sine", "330");
        File.WriteAllText(Path.Combine(_music, "notes.txt"), "not audio");
        // There are five files in all. Only three become tracks, yet the folder's
        // LastScanFileCount is 4, so one of these two non-audio files is counted without yielding
        // a row.
        File.WriteAllText(Path.Combine(_music, "broken.mp3"), "not audio either");

        await _services.GetRequiredService<ILibraryScanner>().ScanFolderAsync(_music);

        await using var db = await Factory.CreateDbContextAsync();
        var tracks = await db.Tracks.Include(t => t.Genres).Include(t => t.ProcessingStatus)
            .OrderBy(t => t.Title).ToListAsync();
        Assert.Equal(["First Song", "Second Song", "untagged"], tracks.Select(t => t.Title));
        var first = tracks[0];
        Assert.Equal(("Test Artist", "Test Album", 2, 2001), (first.Artist, first.Album, first.TrackNumber, first.Year));
        Assert.Equal("FLAC", first.FileFormat);
        // The tone lasts 0.4 s, so 300 to 500 ms is accepted; a null duration fails as 0.
        Assert.InRange(first.DurationMs ?? 0, 300, 500);
        Assert.Equal("Jazz", Assert.Single(first.Genres).Genre);
        Assert.Equal(Path.Combine(_music, "disc", "second.mp3"), tracks[1].FilePath);
        Assert.All(tracks, t => Assert.True(t.ProcessingStatus is { FileExists: true, FileHash.Length: 64 }));
        var folder = await db.LibraryFolders.SingleAsync();
        Assert.Equal((_music, 4), (folder.FolderPath, folder.LastScanFileCount));
        Assert.All(tracks, t => Assert.Equal(folder.Id, t.LibraryFolderId));
    }

    [Fact]
    public async Task Rescan_keeps_one_row_per_file_rereads_changed_files_and_marks_removed_ones_missing()
    {
        var kept = Path.Combine(_music, "kept.wav");
        var removed = Path.Combine(_music, "removed.wav");
        Run("sox", "-n", "-r", "22050", "-c", "1", kept, "synth", "0.4", "sine", "330");
        Run("sox", "-n", "-r", "22050", "-c", "1", removed, "synth", "0.4", "sine", "440");
        var scanner = _services.GetRequiredService<ILibraryScanner>();
        await scanner.ScanFolderAsync(_music);

        File.Delete(removed);
        // ffmpeg runs without -y, so the old file is deleted rather than left for it to overwrite.
        // The new content and the Retagged title make kept a changed file.
        File.Delete(kept);
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=550:duration=0.4",
            "-metadata", "title=Retagged", kept);
        int folderId;
        await using (var db = await Factory.CreateDbContextAsync())
            folderId = (await db.LibraryFolders.SingleAsync()).Id;
        var reports = new List<ScanProgress>();
        await scanner.RescanFolderAsync(folderId, new SyncProgress(reports));

        await using var check = await Factory.CreateDbContextAsync();
        var rows = await check.Tracks.Include(t => t.ProcessingStatus).OrderBy(t => t.FilePath).ToListAsync();
        Assert.Equal([kept, removed], rows.Select(t => t.FilePath));
        Assert.Equal("Retagged", rows[0].Title);
        Assert.Equal([true, false], rows.Select(t => t.ProcessingStatus!.FileExists));
        // The last report is 1 of 1: only the file still on disk is counted, though the removed
        // file's row is kept.
        Assert.Equal((1, 1), (reports[^1].Processed, reports[^1].Total));
    }

    [Fact]
    public async Task A_disabled_folder_is_not_scanned()
    {
        Run("sox", "-n", "-r", "22050", "-c", "1", Path.Combine(_music, "a.wav"), "synth", "0.4", "sine", "330");
        await using (var db = await Factory.CreateDbContextAsync())
        {
            // The folder row exists before the scan and is disabled, while a.wav is on disk, so an
            // empty table comes from IsEnabled and not from an empty folder.
            db.LibraryFolders.Add(new LibraryFolder { FolderPath = _music, FolderName = "music", IsEnabled = false });
            await db.SaveChangesAsync();
        }

        await _services.GetRequiredService<ILibraryScanner>().ScanFolderAsync(_music);

        await using var check = await Factory.CreateDbContextAsync();
        Assert.Empty(check.Tracks);
    }

    /// <summary>
    /// Progress&lt;T&gt; posts to the thread pool; this one records each report as it is made.
    /// </summary>
    private sealed class SyncProgress(List<ScanProgress> reports) : IProgress<ScanProgress>
    {
        /// <summary>
        /// Report appends on whichever thread reports, with no posting, so every report made before
        /// RescanFolderAsync returns is already in the list.
        /// </summary>
        public void Report(ScanProgress value) => reports.Add(value);
    }

    private static void Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardError = true };
        // ArgumentList passes each argument as it is, so values with spaces such as title=First
        // Song stay one argument.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read to the end before waiting, so a full pipe cannot leave the tool
        // blocked while the test waits for it to exit.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program} failed: {error}");
    }

    public void Dispose()
    {
        _services.Dispose();
        // Runs after the provider is disposed and before the folder holding pelvazo.db is deleted.
        SqlitePool.Clear(Path.Combine(_root.FullName, "data", "pelvazo.db"));
        _root.Delete(recursive: true);
    }
}
