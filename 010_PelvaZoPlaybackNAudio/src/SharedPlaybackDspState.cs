/*
 * Holds the master volume and 10-band equalizer settings that every track of a gapless sequence
 * shares. Bind fixes the audio format on the first track, Reset rebuilds the equalizer with the
 * stored band gains, and Process applies the volume and then the equalizer in place. Process needs
 * a prior Bind, because the equalizer is created only once a format exists.
 */
using PelvaZo.Domain.Models;
using NAudio.Wave;

namespace PelvaZo.Playback.NAudio;

public sealed class SharedPlaybackDspState
{
    /// <summary>
    /// Band gains are stored apart from the equalizer, so they survive Reset and can be set before
    /// Bind.
    /// </summary>
    private readonly float[] _gains = new float[10];
    private EqualizerSampleProvider _equalizer;
    private volatile float _volume = 1f;
    private volatile bool _enabled;

    public float Volume
    {
        get => _volume;
        // Clamped to [0, 1]. For example, 1.5 becomes 1 and -0.2 becomes 0.
        set => _volume = Math.Clamp(value, 0f, 1f);
    }

    public bool EqualizerEnabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public WaveFormat WaveFormat { get; private set; }

    internal void Bind(WaveFormat format)
    {
        if (WaveFormat is not null)
        {
            if (WaveFormat.SampleRate != format.SampleRate ||
                WaveFormat.Channels != format.Channels)
            {
                throw new NotSupportedException(
                    "Gapless playback requires matching sample rate and channels.");
            }
            return;
        }
        WaveFormat = format;
        Reset();
    }

    public void SetEqualizerBand(int index, float gain)
    {
        // The unsigned cast rejects both negative indices and indices of 10 or more with one
        // comparison. Out-of-range bands are ignored.
        if ((uint)index >= (uint)_gains.Length)
        {
            return;
        }
        _gains[index] = gain;
        _equalizer?.SetGain(index, gain);
    }

    public void Reset()
    {
        if (WaveFormat is null)
        {
            return;
        }

        // Wraps an always-empty source, because only the equalizer's Process method is used and
        // never its Read.
        _equalizer = new EqualizerSampleProvider(
            new EmptySource(WaveFormat), EqualizerSettings.StandardFrequencies);
        _equalizer.SetAllGains(_gains);
    }

    internal void Process(Span<float> samples)
    {
        var volume = _volume;
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] *= volume;
        }
        // The flag is copied on every call, so toggling the equalizer takes effect from the next
        // buffer.
        _equalizer.Enabled = _enabled;
        _equalizer.Process(samples);
    }

    private sealed class EmptySource(WaveFormat format) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = format;
        public int Read(Span<float> buffer) => 0;
    }
}
