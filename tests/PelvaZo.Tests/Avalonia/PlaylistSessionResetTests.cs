/*
 * Plays a real playlist through the player and checks which tracks each playlist session records.
 * Generated audio files give the player real files to play. The test toggles shuffle and steps
 * forward, runs Start Over, then presses Next until playback stops. After each stage it reads the
 * one active session and its tracks from the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Tests.Playback;
using PelvaZo.UI.Avalonia.ViewModels;
using static PelvaZo.Tests.Avalonia.HeadlessApp;

namespace PelvaZo.Tests.Avalonia;

/// <summary>The player's plays after the playlist's session is reset while the playlist plays.</summary>
[Collection(nameof(HeadlessApp))]
public sealed class PlaylistSessionResetTests : IAsyncLifetime
{
    private readonly HeadlessApp _app = new();
    /// <summary>
    /// Owns the generated audio files, which DisposeAsync removes after the app is disposed.
    /// </summary>
    private readonly GeneratedAudio _audio = new();

    public Task InitializeAsync() => OnUiThread(_app.StartAsync);

    [Fact]
    public Task After_a_shuffle_change_and_Start_Over_plays_go_to_the_new_session_and_the_playlist_ends() => OnUiThread(async () =>
    {
        var tracks = await _app.AddTracksAsync(new[] { "Slow River", "Morning Tide", "Red Hill" }.Select(title =>
            new Track { Title = title, FilePath = _audio.Make(title + ".wav", "-r 8000 -c 1", "synth 30 sine 330") }).ToArray());
        var playlist = await _app.Services.GetRequiredService<IPlaylistService>().CreatePlaylistAsync("Alpha mix");
        await _app.Services.GetRequiredService<IPlaylistService>().AddTracksAsync(playlist.Id, tracks.Select(t => t.Id));
        var editor = _app.Services.GetRequiredService<PlaylistEditorViewModel>();
        var playback = _app.Services.GetRequiredService<PlaybackControlsViewModel>();
        editor.LoadPlaylist(playlist);
        await editor.LoadTracksAsync();
        await editor.PlayFromTrackCommand.ExecuteAsync(tracks[0].Id);

        await playback.ToggleShuffleCommand.ExecuteAsync(null);
        await playback.NextTrackCommand.ExecuteAsync(null);
        // After the shuffle change and one Next, the active session names only the track that Next
        // reached.
        Assert.Equal([playback.CurrentPlayingTrackId!.Value], await PlayedInActiveSessionAsync());

        // Every track plays once in the new session, then the playlist stops.
        await editor.StartOverCommand.ExecuteAsync(null);
        // Three tracks need at most three steps, and six is the cap; the loop stops as soon as
        // nothing is playing.
        for (var next = 0; next < 6 && playback.CurrentPlayingTrackId is not null; next++)
            await playback.NextTrackCommand.ExecuteAsync(null);
        Assert.Null(playback.CurrentPlayingTrackId);
        Assert.Equal(tracks.Select(t => t.Id).Order(), (await PlayedInActiveSessionAsync()).Order());
    });

    /// <summary>The tracks played in the playlist's active session, which the saved state must name.</summary>
    private async Task<List<int>> PlayedInActiveSessionAsync()
    {
        await using var db = await _app.Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();
        // SingleAsync also asserts that exactly one session is active.
        var session = await db.PlaylistSessions.SingleAsync(s => s.IsActive);
        Assert.Equal(session.Id, (await db.PlaybackState.SingleAsync()).CurrentPlaylistSessionId);
        return await db.PlaylistSessionTracks.Where(t => t.SessionId == session.Id).Select(t => t.TrackId).ToListAsync();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        _audio.Dispose();
    }
}
