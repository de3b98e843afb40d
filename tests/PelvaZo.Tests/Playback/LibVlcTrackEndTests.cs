/*
 * Plays a 2-second sox WAV through the LibVLC player and captures Position and Duration inside the
 * TrackEnded handler, since their values at that moment decide whether the play counts as
 * completed.
 */
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Playback.LibVlc;

namespace PelvaZo.Tests.Playback;

/// <summary>
/// The player checks how far a track got when its end is reported, to record the play as
/// completed (90% of its length).
/// </summary>
public sealed class LibVlcTrackEndTests : IDisposable
{
    private readonly GeneratedAudio _audio = new();
    private readonly ServiceProvider _services = new ServiceCollection().AddLibVlcPlayback().BuildServiceProvider();

    [Fact]
    public async Task A_track_played_to_its_end_reports_its_full_length_as_position_at_the_end_event()
    {
        var file = _audio.Make("tone.wav", "-r 44100 -c 2", "synth 2 sine 440");
        var player = _services.GetRequiredService<IAudioPlayer>();
        var atEnd = new TaskCompletionSource<(TimeSpan Position, TimeSpan Duration)>(TaskCreationOptions.RunContinuationsAsynchronously);
        player.TrackEnded += (_, _) => atEnd.TrySetResult((player.Position, player.Duration));
        // An error fails the wait at once with its reason.
        player.PlaybackError += (_, e) => atEnd.TrySetException(new Exception(e.Reason));

        await player.PlayAsync(file);
        var (position, duration) = await atEnd.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(2, duration.TotalSeconds, 1);
        // With 2 s of audio, the position must be at least 0.9 × 2 = 1.8 s when the end event
        // fires.
        Assert.True(position >= duration * 0.9, $"position {position} of {duration}");
    }

    public void Dispose()
    {
        _services.Dispose();
        _audio.Dispose();
    }
}
