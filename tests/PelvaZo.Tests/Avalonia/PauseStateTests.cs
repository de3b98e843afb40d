/*
 * Starts the headless app, plays a generated 30-second stereo sine track and pauses it through the
 * play/pause command. The test then reads the saved playback state from a fresh database context
 * and checks that it names that track as paused.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Tests.Playback;
using PelvaZo.UI.Avalonia.ViewModels;

namespace PelvaZo.Tests.Avalonia;

/// <summary>The playback state a pause saves, which the next start restores.</summary>
[Collection(nameof(HeadlessApp))]
public sealed class PauseStateTests : IAsyncLifetime
{
    private readonly HeadlessApp _app = new();
    private readonly GeneratedAudio _audio = new();

    public Task InitializeAsync() => HeadlessApp.OnUiThread(_app.StartAsync);

    [Fact]
    public Task Pausing_a_playing_track_saves_the_state_as_paused() => HeadlessApp.OnUiThread(async () =>
    {
        var track = await _app.AddTracksAsync(new Track { Title = "Granite", FilePath = _audio.Make("granite.wav", "-r 44100 -c 2", "synth 30 sine 220") });
        var playback = _app.Services.GetRequiredService<PlaybackControlsViewModel>();
        await playback.PlayTrackAsync(new TrackViewModel(track[0]));
        // Playback starts asynchronously, so the test waits for IsPlaying before it pauses.
        Assert.True(await HeadlessApp.WaitForAsync(() => playback.IsPlaying));

        await playback.PlayPauseCommand.ExecuteAsync(null);

        // A new context reads what the pause wrote to the database.
        await using var db = await _app.Services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync();
        var state = await db.PlaybackState.SingleAsync();
        Assert.Equal((track[0].Id, true), (state.CurrentTrackId, state.IsPaused));
    });

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        _audio.Dispose();
    }
}
