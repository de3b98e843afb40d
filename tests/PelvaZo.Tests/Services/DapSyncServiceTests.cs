/*
 * Checks the reviewed sync of a playlist to a device folder. InitializeAsync builds a host with
 * the real file system and the sync safety services, and adds three tracks whose library files
 * hold "audio of" plus the title. It puts them into a static playlist, creates a device on a
 * temporary folder, attaches the playlist and binds the folder as its target. Each test previews
 * and executes the sync. The second test changes files after a first sync and checks that only a
 * file the sync owns and nobody edited is scheduled for replacement, while any conflict blocks
 * execution.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.DapSync;

namespace PelvaZo.Tests.Services;

/// <summary>A reviewed sync of a playlist's library files into a folder standing in for the player.</summary>
public sealed class DapSyncServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Temporary folder used as the player's storage; DisposeAsync deletes it.
    /// </summary>
    private readonly string _device = Directory.CreateTempSubdirectory("pelvazo-dap-").FullName;
    private ServicesHost _host = null!;
    private Track[] _tracks = [];
    private int _deviceId;

    private IDapSyncSafetyService Safety => _host.Get<IDapSyncSafetyService>();
    /// <summary>
    /// Joins the given parts under the device folder.
    /// </summary>
    private string OnDevice(params string[] parts) => Path.Combine([_device, .. parts]);

    public async Task InitializeAsync()
    {
        _host = await ServicesHost.CreateAsync(s => s.AddSingleton<IFileSystem, FileSystem>().AddDapSyncSafety());
        // The third artist name contains a slash, which appears on the device as the folder Bo_Cy.
        _tracks = [await _host.AddTrackAsync("Ana", "One"), await _host.AddTrackAsync("Ana", "Two"), await _host.AddTrackAsync("Bo/Cy", "Three")];
        foreach (var track in _tracks) await File.WriteAllTextAsync(track.FilePath, "audio of " + track.Title);
        var playlist = new Playlist { Name = "Road Trip", PlaylistType = PlaylistTypes.Static, SortOrder = "manual", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        await using (var db = await _host.Db.CreateDbContextAsync())
        {
            db.Playlists.Add(playlist);
            // Saved first so the playlist has its Id before the playlist-track rows reference it.
            await db.SaveChangesAsync();
            db.PlaylistTracks.AddRange(_tracks.Select((t, i) => new PlaylistTrack { PlaylistId = playlist.Id, TrackId = t.Id, Position = i, AddedAt = DateTime.UtcNow }));
            await db.SaveChangesAsync();
        }
        var crud = _host.Get<IDapSyncService>();
        _deviceId = (await crud.CreateDeviceAsync("Player", _device, null)).Id;
        await crud.AddPlaylistToDeviceAsync(_deviceId, playlist.Id);
        // Binding runs last, after the device and its playlist exist; the previews in each test
        // depend on it.
        await Safety.BindTargetAsync(_deviceId, _device);
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        Directory.Delete(_device, recursive: true);
    }

    /// <summary>
    /// Fails the test if the preview cannot execute, then executes it by token.
    /// </summary>
    private async Task<DapSyncResult> SyncAsync()
    {
        var preview = await Safety.PreviewReviewedSyncAsync(_deviceId);
        Assert.True(preview.CanExecute);
        return await Safety.ExecuteReviewedSyncAsync(preview.Token);
    }

    [Fact]
    public async Task Reviewed_sync_copies_the_playlist_and_its_files_to_the_device_folder()
    {
        var result = await SyncAsync();

        Assert.Equal((DapSyncOutcome.Completed, 4), (result.Outcome, result.CompletedFiles));
        // Files land under Artist/Album/, where a missing album becomes Unknown Album and a
        // missing track number leaves the name starting with "- ".
        Assert.Equal("audio of Three", File.ReadAllText(OnDevice("Bo_Cy", "Unknown Album", "- Three.mp3")));
        // The m3u opens with an EXTINF line of duration 0 and "Artist - Title", followed by the
        // path relative to the device folder.
        Assert.Equal(["#EXTM3U", "#EXTINF:0,Ana - One", Path.Combine("Ana", "Unknown Album", "- One.mp3")],
            File.ReadAllLines(OnDevice("Road Trip.m3u")).Take(3));
        Assert.Equal(DapSyncOutcome.Completed, (await Safety.GetLastRunAsync(_deviceId))!.Outcome);
    }

    [Fact]
    public async Task Only_a_device_file_the_sync_wrote_and_nobody_changed_is_replaced()
    {
        await SyncAsync();
        // The library copy of One changes while its device copy is untouched, so the sync may
        // replace that device copy.
        await File.WriteAllTextAsync(_tracks[0].FilePath, "new master of One");
        // The device copy of Two is edited, so it no longer matches what the sync wrote.
        await File.WriteAllTextAsync(OnDevice("Ana", "Unknown Album", "- Two.mp3"), "edited on the player");
        var unowned = OnDevice("Bo_Cy", "Unknown Album", "- Three.mp3");
        await using (var db = await _host.Db.CreateDbContextAsync())
        {
            // Deleting the ownership record makes the Three file look as if the sync never wrote
            // it.
            db.DapSyncOwnedFiles.RemoveRange(db.DapSyncOwnedFiles.Where(x => x.RelativePath.EndsWith("Three.mp3")));
            await db.SaveChangesAsync();
        }
        await File.WriteAllTextAsync(unowned, "someone else's file");

        var preview = await Safety.PreviewReviewedSyncAsync(_deviceId);

        // Actions follow _tracks order: One is ReplaceOwned, Two and Three are conflicts.
        Assert.Equal([DapSyncAction.ReplaceOwned, DapSyncAction.Conflict, DapSyncAction.Conflict],
            _tracks.Select(t => preview.Items.Single(x => x.TrackId == t.Id).Action));
        Assert.False(preview.CanExecute);
        // Any conflict makes CanExecute false, and executing that token throws, so both device
        // files stay as they were.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Safety.ExecuteReviewedSyncAsync(preview.Token));
        Assert.Equal("edited on the player", File.ReadAllText(OnDevice("Ana", "Unknown Album", "- Two.mp3")));
        Assert.Equal("someone else's file", File.ReadAllText(unowned));
    }
}
