using NAudio.Dsp;
using NAudio.Wave;

namespace PelvaZo.Playback.NAudio;

/// <summary>
/// A graphic equalizer: one peaking filter per band and channel, one octave wide, gains in dB.
/// When disabled, samples pass through untouched.
/// </summary>
public sealed class EqualizerSampleProvider : ISampleProvider
{
    private const float Q = 1.41f;

    private readonly ISampleProvider _source;
    private readonly float[] _frequencies;
    private readonly float[] _gains;
    private readonly BiQuadFilter[,] _filters;
    private volatile bool _enabled = true;

    public EqualizerSampleProvider(ISampleProvider source, float[] frequencies)
    {
        _source = source;
        _frequencies = frequencies;
        _gains = new float[frequencies.Length];
        _filters = new BiQuadFilter[source.WaveFormat.Channels, frequencies.Length];
        for (int band = 0; band < frequencies.Length; band++) UpdateBand(band);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public void SetGain(int band, float gainDb)
    {
        if ((uint)band >= (uint)_gains.Length) return;
        _gains[band] = gainDb;
        UpdateBand(band);
    }

    /// <summary>
    /// Takes the first gains given, one per band; bands without a gain keep theirs.
    /// </summary>
    public void SetAllGains(float[] gains)
    {
        for (int band = 0; band < Math.Min(gains.Length, _gains.Length); band++) SetGain(band, gains[band]);
    }

    public int Read(Span<float> buffer)
    {
        var n = _source.Read(buffer);
        Process(buffer[..n]);
        return n;
    }

    /// <summary>
    /// Filters interleaved samples in place; bands at 0 dB are skipped.
    /// </summary>
    public void Process(Span<float> samples)
    {
        if (!_enabled) return;
        var channels = _filters.GetLength(0);
        for (int band = 0; band < _gains.Length; band++)
        {
            if (_gains[band] == 0f) continue;
            for (int i = 0; i < samples.Length; i++)
                samples[i] = _filters[i % channels, band].Transform(samples[i]);
        }
    }

    private void UpdateBand(int band)
    {
        var sampleRate = WaveFormat.SampleRate;
        // Bands above what the sample rate can hold are moved just below its Nyquist frequency.
        var frequency = Math.Min(_frequencies[band], sampleRate / 2f * 0.95f);
        for (int ch = 0; ch < _filters.GetLength(0); ch++)
        {
            if (_filters[ch, band] is { } filter) filter.SetPeakingEq(sampleRate, frequency, Q, _gains[band]);
            else _filters[ch, band] = BiQuadFilter.PeakingEQ(sampleRate, frequency, Q, _gains[band]);
        }
    }
}
