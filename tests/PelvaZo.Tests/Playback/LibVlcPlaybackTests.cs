/*
 * Plays sox-generated files through the LibVLC-backed IAudioPlayer and IWaveformService that
 * AddLibVlcPlayback registers, watching the player through its events and State. Each test waits
 * on a TaskCompletionSource completed from an event handler, capped at 30 seconds.
 * RunContinuationsAsynchronously keeps the test's continuation off the thread raising the event.
 * Dispose releases the provider before deleting the generated files.
 */
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Playback.LibVlc;

namespace PelvaZo.Tests.Playback;

/// <summary>
/// Runs LibVLC from Debian's packages; with no sound card it plays to its dummy audio output.
/// </summary>
public sealed class LibVlcPlaybackTests : IDisposable
{
    private readonly GeneratedAudio _audio = new();
    private readonly ServiceProvider _services = new ServiceCollection().AddLibVlcPlayback().BuildServiceProvider();

    [Fact]
    public async Task Prepared_track_plays_from_start_to_its_end_event()
    {
        var file = _audio.Make("tone.flac", "-r 44100 -c 2", "synth 1.5 sine 440");
        var player = _services.GetRequiredService<IAudioPlayer>();
        var positions = new List<TimeSpan>();
        var ended = new TaskCompletionSource<AudioPlayerState>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler may run on another thread than the assertions, so the list is locked on
        // every add and read.
        player.PositionChanged += (_, position) => { lock (positions) positions.Add(position); };
        player.TrackEnded += (_, _) => ended.TrySetResult(player.State);
        // An error fails the awaited task with its reason instead of leaving it to time out.
        player.PlaybackError += (_, e) => ended.TrySetException(new Exception(e.Reason));

        await player.PrepareAsync(file, TimeSpan.Zero);
        Assert.Equal(AudioPlayerState.Paused, player.State);
        // The third argument is the number of decimal places, so the duration must round to 1.5 s.
        Assert.Equal(1.5, player.Duration.TotalSeconds, 1);

        player.Resume();
        Assert.Equal(AudioPlayerState.Playing, player.State);
        Assert.Equal(AudioPlayerState.Stopped, await ended.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        lock (positions)
        {
            Assert.NotEmpty(positions);
            // The positions must equal their sorted order, so they never go backwards.
            Assert.Equal(positions.Order(), positions);
            Assert.All(positions, p => Assert.InRange(p, TimeSpan.Zero, player.Duration));
        }
    }

    [Fact]
    public async Task Missing_file_raises_a_playback_error()
    {
        var player = _services.GetRequiredService<IAudioPlayer>();
        var error = new TaskCompletionSource<PlaybackErrorEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        player.PlaybackError += (_, e) => error.TrySetResult(e);
        var missing = Path.Combine(_audio.Folder, "missing.flac");

        // A missing file does not throw here; the error arrives through the event with the file's
        // path.
        await player.PlayAsync(missing);

        Assert.Equal(missing, (await error.Task.WaitAsync(TimeSpan.FromSeconds(30))).FilePath);
        Assert.Equal(AudioPlayerState.Stopped, player.State);
    }

    [Fact]
    public async Task Waveform_peaks_follow_the_loudness_and_are_null_for_an_undecodable_file()
    {
        // One second of tone is padded with one second of silence. Split into 10 peaks of 0.2 s
        // each, peaks 0 to 4 are loud and 5 to 9 quiet; indices 4 and 5, next to the edge, are
        // left unchecked.
        var file = _audio.Make("loud-then-quiet.ogg", "-r 44100 -c 2", "synth 1 sine 440 pad 0 1");
        var waveform = _services.GetRequiredService<IWaveformService>();

        var peaks = await waveform.GetPeaksAsync(file, 10);

        Assert.NotNull(peaks);
        Assert.Equal(10, peaks.Length);
        Assert.All(peaks[..4], p => Assert.True(p > 0.9f, $"loud half {p}"));
        Assert.All(peaks[6..], p => Assert.True(p < 0.01f, $"quiet half {p}"));
        // An undecodable file gives null, not an exception.
        Assert.Null(await waveform.GetPeaksAsync(Path.Combine(_audio.Folder, "missing.flac"), 10));
    }

    public void Dispose()
    {
        _services.Dispose();
        _audio.Dispose();
    }
}
