/*
 * Tests the NAudio playback path without a sound device. AudioPlayer gets an IWavePlayerFactory
 * test double: PullingPlayer drains samples on its own thread at about playback pace, and
 * HeldPlayer keeps the source so the test reads samples itself. The waveform test uses
 * WaveformService directly, and the equalizer test wraps a SignalGenerator with no file or player
 * at all.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Playback.NAudio;
using PlaybackState = NAudio.Wave.PlaybackState;

namespace PelvaZo.Tests.Playback;

public sealed class NAudioPlaybackTests : IDisposable
{
    private readonly GeneratedAudio _audio = new();

    [Fact]
    public async Task Waveform_peaks_span_the_whole_stereo_file()
    {
        // Two seconds of 16-bit stereo, one of tone and one of silence, split into 10 peaks of 0.2
        // s. The first five peaks must be loud and the last five silent, with no peak left
        // unchecked.
        var file = _audio.Make("loud-then-silent.flac", "-r 44100 -c 2 -b 16", "synth 1 sine 440 pad 0 1");

        var peaks = await new WaveformService().GetPeaksAsync(file, 10);

        Assert.All(peaks[..5], p => Assert.True(p > 0.9f, $"loud half {p}"));
        Assert.All(peaks[5..], p => Assert.True(p < 0.01f, $"silent half {p}"));
    }

    [Fact]
    public async Task Gapless_sequence_moves_to_the_staged_track_then_ends()
    {
        var first = Request(_audio.Make("first.flac", "-r 44100 -c 2 -b 16", "synth 1 sine 440"));
        var second = Request(_audio.Make("second.wav", "-r 44100 -c 2 -b 16", "synth 0.3 sine 330"), first.SequenceId);
        using var player = new AudioPlayer(new PullingPlayerFactory(), new AudioOutputSettings());
        var transitions = new List<PlaybackTransitionEventArgs>();
        var ended = new TaskCompletionSource<PlaybackSequenceEndedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        player.TrackTransitioned += (_, e) => transitions.Add(e);
        player.TrackEnded += (_, e) => ended.TrySetResult((PlaybackSequenceEndedEventArgs)e);

        await player.StartSequenceAsync(first, TimeSpan.Zero, prepare: false);
        // Stages the second file under the first one's token while the first is playing.
        Assert.Equal(GaplessPreloadResult.Ready, await player.PrepareNextAsync(first.Token, second, new PlaybackTransitionLease(1)));

        // TrySetResult keeps only the first TrackEnded, so receiving the second token also shows
        // that no end was raised at the switch.
        Assert.Equal(second.Token, (await ended.Task.WaitAsync(TimeSpan.FromSeconds(30))).Token);
        var transition = Assert.Single(transitions);
        Assert.Equal((first.Token, second.Token), (transition.PreviousToken, transition.CurrentToken));
        Assert.Equal(1.0, transition.PreviousPosition.TotalSeconds, 2);
        Assert.Equal(AudioPlayerState.Stopped, player.State);
    }

    [Fact]
    public async Task Replay_gain_switched_on_during_playback_still_applies_after_a_seek()
    {
        var file = _audio.Make("tone.wav", "-r 44100 -c 2 -b 16", "synth 1 sine 440");
        var factory = new HeldPlayerFactory();
        using var player = new AudioPlayer(factory, new AudioOutputSettings());
        // The request carries a -20 dB gain while replay gain is still off.
        await player.StartSequenceAsync(Request(file) with { Gain = new ReplayGainSelection(-20f, null) }, TimeSpan.Zero, prepare: true);

        player.ReplayGainEnabled = true;
        player.Seek(TimeSpan.FromSeconds(0.5));
        player.Resume();

        // 8820 floats are 0.1 s of 44.1 kHz stereo, and 0.5 s remain after the seek, so the read
        // must fill them all.
        var samples = new float[8820];
        Assert.Equal(samples.Length, factory.Source!.Read(samples));
        // The tone peaks near full scale; -20 dB scales it by 10^(-20/20) = 0.1, hence the range
        // 0.05 to 0.15.
        Assert.InRange(samples.Max(MathF.Abs), 0.05f, 0.15f);
    }

    [Fact]
    public void Equalizer_boosts_only_its_band_and_only_while_enabled()
    {
        static float Rms(EqualizerSampleProvider eq)
        {
            var samples = new float[44100];
            eq.Read(samples);
            // One second of mono at 44.1 kHz, minus the first 0.1 s, so the filter's settling is
            // left out of the average.
            return MathF.Sqrt(samples.Skip(4410).Average(s => s * s));
        }
        EqualizerSampleProvider Tone(float hz) => new(
            new SignalGenerator(44100, 1) { Frequency = hz, Gain = 0.1 }, EqualizerSettings.StandardFrequencies);

        var boosted = Tone(1000);
        // Band 5 gets +12 dB; the assertions rely on it covering 1 kHz and not 8 kHz.
        boosted.SetGain(5, 12f);
        var elsewhere = Tone(8000);
        elsewhere.SetGain(5, 12f);
        var disabled = Tone(1000);
        disabled.SetGain(5, 12f);
        disabled.Enabled = false;

        // +12 dB is 10^(12/20) ≈ 3.98 in amplitude, so the RMS ratio must be 4 within 0.5.
        Assert.Equal(4f, Rms(boosted) / Rms(Tone(1000)), 0.5f);
        Assert.Equal(1f, Rms(elsewhere) / Rms(Tone(8000)), 0.1f);
        Assert.Equal(Rms(Tone(1000)), Rms(disabled), 3);
    }

    /// <summary>
    /// Each request gets fresh ids unless a sequence id is passed, and the descriptor gets the
    /// file's extension, such as .flac.
    /// </summary>
    private static PlaybackTrackRequest Request(string file, Guid? sequence = null) => new(
        sequence ?? Guid.NewGuid(), Guid.NewGuid(),
        new PlaybackTrackDescriptor(1, file, Path.GetExtension(file), null, TimeSpan.Zero), default, false, false);

    public void Dispose() => _audio.Dispose();

    /// <summary>
    /// Stands in for the sound device: a thread pulls the samples at about the pace they play.
    /// </summary>
    private sealed class PullingPlayerFactory : IWavePlayerFactory
    {
        public IWavePlayer Create() => new PullingPlayer();
    }

    /// <summary>Keeps the source it is given, so the test reads the samples itself.</summary>
    private sealed class HeldPlayerFactory : IWavePlayerFactory
    {
        /// <summary>
        /// Replaced on every Init, so it holds the last source the player set up.
        /// </summary>
        public ISampleProvider? Source { get; private set; }
        public IWavePlayer Create() => new HeldPlayer(this);

        private sealed class HeldPlayer(HeldPlayerFactory owner) : IWavePlayer
        {
            public float Volume { get; set; } = 1f;
            /// <summary>
            /// Always Stopped and never raising PlaybackStopped, so nothing ends playback on its
            /// own.
            /// </summary>
            public PlaybackState PlaybackState => PlaybackState.Stopped;
            public WaveFormat OutputWaveFormat => owner.Source!.WaveFormat;
            public event EventHandler<StoppedEventArgs> PlaybackStopped { add { } remove { } }
            public void Init(IWaveProvider waveProvider) => owner.Source = waveProvider.ToSampleProvider();
            public void Play() { }
            public void Pause() { }
            public void Stop() { }
            public void Dispose() { }
        }
    }

    private sealed class PullingPlayer : IWavePlayer
    {
        private ISampleProvider _source;
        /// <summary>
        /// Written by Stop or Dispose on the test's thread and read by the pulling thread.
        /// </summary>
        private volatile bool _stopped;

        public float Volume { get; set; } = 1f;
        public PlaybackState PlaybackState { get; private set; }
        public WaveFormat OutputWaveFormat => _source.WaveFormat;
        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider) => _source = waveProvider.ToSampleProvider();

        public void Play()
        {
            PlaybackState = PlaybackState.Playing;
            new Thread(() =>
            {
                // 4410 floats of 44.1 kHz stereo are 50 ms, matched by the 50 ms sleep. The loop
                // stops when the source runs dry or Stop is called, then raises PlaybackStopped
                // from this thread.
                var buffer = new float[4410];
                while (!_stopped && _source.Read(buffer) > 0) Thread.Sleep(50);
                PlaybackState = PlaybackState.Stopped;
                PlaybackStopped?.Invoke(this, new StoppedEventArgs());
            }) { IsBackground = true }.Start();
        }

        public void Pause() { }
        public void Stop() => _stopped = true;
        public void Dispose() => _stopped = true;
    }
}
