/*
 * Exercises the file organization service over the real file system. It covers previewing target
 * paths from a layout template, moving files and undoing the move, and handling an existing target
 * by skipping, renaming or overwriting with a backup. It also covers refusing a stale preview and
 * recovering a run stopped mid-move. HostAsync registers what the organizer needs, and TrackAsync
 * gives each track album Gold and a track number and writes its file. PathsAsync reads the stored
 * paths in id order so that results compare as one list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.FileOrganization;
using PelvaZo.Services.LibraryScanning;

namespace PelvaZo.Tests.Services;

/// <summary>
/// File organization runs over files the tests write into the library folder of a migrated
/// database, laid out by "{AlbumArtist}/{Album}/{TrackNumber:00} - {Title}{Ext}".
/// </summary>
public sealed class FileOrganizationServiceTests : IDisposable
{
    /// <summary>
    /// Two-digit track numbers, so track 1 becomes "01 - Waterloo.mp3" under ABBA/Gold.
    /// </summary>
    private const string Template = "{AlbumArtist}/{Album}/{TrackNumber:00} - {Title}{Ext}";

    /// <summary>The app's data folder, where the backups of replaced files go.</summary>
    private readonly DirectoryInfo _data = Directory.CreateTempSubdirectory("pelvazo-org-data-");

    [Fact]
    public async Task A_run_moves_the_files_into_the_template_layout_and_undo_moves_them_back()
    {
        await using var host = await HostAsync();
        var first = await TrackAsync(host, "Waterloo", 1, "first");
        var second = await TrackAsync(host, "SOS", 2, "second");
        var service = host.Get<IFileOrganizationService>();
        var preview = await service.PreviewOrganizationAsync([first.Id, second.Id], Template, host.Folder);
        Assert.Equal(["None", "None"], preview.Select(p => p.Conflict));

        // Passing the preview makes the run check that its plan still matches; the conflict mode
        // is skip, but no conflict exists.
        var session = await service.ExecuteOrganizationAsync([first.Id, second.Id], Template, host.Folder, "skip", expectedPreview: preview);

        Assert.Equal((2, 0, 0, "Completed"), (session.MovedFiles, session.SkippedFiles, session.FailedFiles, session.State));
        var moved = Path.Combine(host.Folder, "ABBA", "Gold", "01 - Waterloo.mp3");
        Assert.Equal([moved, Path.Combine(host.Folder, "ABBA", "Gold", "02 - SOS.mp3")], await PathsAsync(host));
        Assert.Equal("first", File.ReadAllText(moved));
        // The source file is moved, not copied.
        Assert.False(File.Exists(first.FilePath));

        // Undo moves both files back to their original paths and marks the session Undone.
        Assert.True(await service.UndoOrganizationAsync(session.Id));
        Assert.Equal([first.FilePath, second.FilePath], await PathsAsync(host));
        Assert.Equal("first", File.ReadAllText(first.FilePath));
        Assert.Equal("Undone", (await service.GetOrganizationHistoryAsync()).Single().State);
    }

    [Fact]
    public async Task Conflicts_are_skipped_renamed_or_overwritten_with_a_backup_that_undo_restores_until_discarded()
    {
        await using var host = await HostAsync();
        var track = await TrackAsync(host, "Waterloo", 1, "new");
        var service = host.Get<IFileOrganizationService>();
        // An existing file at the template target makes the preview report Exists.
        var target = Path.Combine(host.Folder, "ABBA", "Gold", "01 - Waterloo.mp3");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, "old");
        Assert.Equal("Exists", (await service.PreviewOrganizationAsync([track.Id], Template, host.Folder)).Single().Conflict);

        var skipped = await service.ExecuteOrganizationAsync([track.Id], Template, host.Folder, "skip");
        Assert.Equal((0, 1), (skipped.MovedFiles, skipped.SkippedFiles));
        // Rename places the file beside the existing one with " (2)" before the extension.
        await service.ExecuteOrganizationAsync([track.Id], Template, host.Folder, "rename");
        Assert.Equal([Path.Combine(host.Folder, "ABBA", "Gold", "01 - Waterloo (2).mp3")], await PathsAsync(host));
        // Overwrite moves the track from its renamed path onto the target. The replaced file's
        // three bytes, "old", are kept as a backup, which RetainedBackupBytes reports.
        await service.ExecuteOrganizationAsync([track.Id], Template, host.Folder, "overwrite");
        Assert.Equal([target], await PathsAsync(host));
        Assert.Equal("new", File.ReadAllText(target));
        // The newest session comes first in the history.
        var overwrite = (await service.GetOrganizationHistoryAsync())[0];
        Assert.Equal(3L, overwrite.RetainedBackupBytes);

        // Undo puts the replaced file back; once its backup is discarded, undo is refused.
        Assert.True(await service.UndoOrganizationAsync(overwrite.Id));
        Assert.Equal("old", File.ReadAllText(target));
        // Overwrite runs again after the undo so that a fresh backup of "old" exists to inspect
        // and discard.
        var again = await service.ExecuteOrganizationAsync([track.Id], Template, host.Folder, "overwrite");
        var backup = Assert.Single((await service.GetSessionDetailsAsync(again.Id))!.Logs).BackupPath;
        Assert.Equal("old", File.ReadAllText(backup!));
        // Discarding deletes the backup file, after which undoing that session throws.
        await service.DiscardRecoveryDataAsync(again.Id);
        Assert.False(File.Exists(backup));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.UndoOrganizationAsync(again.Id));
    }

    [Fact]
    public async Task A_stale_preview_moves_nothing()
    {
        await using var host = await HostAsync();
        var track = await TrackAsync(host, "Waterloo", 1, "first");
        var service = host.Get<IFileOrganizationService>();
        var preview = await service.PreviewOrganizationAsync([track.Id], Template, host.Folder);
        await using (var db = await host.Db.CreateDbContextAsync())
            await db.Tracks.ExecuteUpdateAsync(u => u.SetProperty(t => t.Title, "Waterloo (Live)"));

        // The run compares against the preview and throws before moving anything, so both the file
        // and its stored path stay put.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.ExecuteOrganizationAsync([track.Id], Template, host.Folder, "skip", expectedPreview: preview));
        Assert.Equal([track.FilePath], await PathsAsync(host));
        Assert.True(File.Exists(track.FilePath));
    }

    [Fact]
    public async Task Recovery_finishes_a_move_a_crash_interrupted_and_leaves_an_unstarted_one_in_place()
    {
        await using var host = await HostAsync();
        var done = await TrackAsync(host, "Waterloo", 1, "first");
        var started = await TrackAsync(host, "SOS", 2, "second");
        // Resolved directly so the journal entries can carry each source's hash.
        var hashes = host.Get<FileHashService>();
        // What a run journals before it touches a file: the first file had reached its temporary
        // name beside the target when the process died, the second had not moved yet.
        var target = Path.Combine(host.Folder, "ABBA", "01 - Waterloo.mp3");
        // A session left Running with two Planned entries and no finish.
        var session = new FileOrganizationSession { State = "Running", Template = Template, BaseFolderPath = host.Folder, TotalFiles = 2 };
        foreach (var (track, path) in new[] { (done, target), (started, Path.Combine(host.Folder, "ABBA", "02 - SOS.mp3")) })
            session.Logs.Add(new FileOrganizationLog
            {
                TrackId = track.Id, OriginalPath = track.FilePath, NewPath = path, Phase = "Planned",
                SourceHash = await hashes.ComputeHashAsync(track.FilePath), TemporaryPath = path + ".pelvazo-part",
            });
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            db.FileOrganizationSessions.Add(session);
            await db.SaveChangesAsync();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The first file is moved to its temporary name, as if the process stopped right after
        // that step.
        File.Move(done.FilePath, target + ".pelvazo-part");
        var service = host.Get<IFileOrganizationService>();
        // Undo is refused while the session is still Running.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.UndoOrganizationAsync(session.Id));

        // Recovery completes the first move from its temporary name to the target. The second file
        // never moved, so it counts as failed and stays at its original path.
        var recovered = await service.RecoverSessionAsync(session.Id);

        Assert.Equal(("Recovered", 1, 1), (recovered.State, recovered.MovedFiles, recovered.FailedFiles));
        Assert.Equal([target, started.FilePath], await PathsAsync(host));
        Assert.Equal("first", File.ReadAllText(target));
        // After recovery the session can be undone, which restores the first file.
        Assert.True(await service.UndoOrganizationAsync(session.Id));
        Assert.Equal([done.FilePath, started.FilePath], await PathsAsync(host));
    }

    public void Dispose() => _data.Delete(recursive: true);

    /// <summary>
    /// FileHashService is registered as its own type because the recovery test resolves it
    /// directly.
    /// </summary>
    private Task<ServicesHost> HostAsync() => ServicesHost.CreateAsync(s => s
        .AddSingleton<System.IO.Abstractions.IFileSystem, System.IO.Abstractions.FileSystem>()
        .AddSingleton<FileHashService>()
        .AddSingleton<IFileOrganizationTemplateEngine, FileOrganizationTemplateEngine>()
        .AddSingleton(new AppStorageProfile("Test", _data.FullName, _data.FullName, ""))
        .AddSingleton<IFileOrganizationService, FileOrganizationService>());

    /// <summary>A track of ABBA's album "Gold" whose file (under the library folder) holds the given text.</summary>
    private static async Task<Track> TrackAsync(ServicesHost host, string title, int number, string content)
    {
        // Album and number are set by a bulk update, so the returned Track object still holds the
        // old values; callers use only its Id and FilePath.
        var track = await host.AddTrackAsync("ABBA", title);
        await using var db = await host.Db.CreateDbContextAsync();
        await db.Tracks.Where(t => t.Id == track.Id).ExecuteUpdateAsync(u => u
            .SetProperty(t => t.Album, "Gold").SetProperty(t => t.TrackNumber, number));
        // Writing distinct content lets a test confirm which file ended up where after moves.
        File.WriteAllText(track.FilePath, content);
        return track;
    }

    private static async Task<List<string>> PathsAsync(ServicesHost host)
    {
        await using var db = await host.Db.CreateDbContextAsync();
        return await db.Tracks.OrderBy(t => t.Id).Select(t => t.FilePath).ToListAsync();
    }
}
