/*
 * Scales samples from its source by a ReplayGain factor. SetGain turns a decibel gain plus a
 * pre-amp into a linear factor limited by the peak, and Read multiplies each sample by it and
 * clips to [-1, 1] while the provider is enabled.
 */
using PelvaZo.Domain.Models;
using NAudio.Wave;

namespace PelvaZo.Playback.NAudio;

public sealed class ReplayGainSampleProvider : ISampleProvider
{
    private const float DefaultPreAmpDb = 0f;

    private readonly ISampleProvider _source;
    /// <summary>
    /// Written by SetGain and read once at the start of each Read, so a whole buffer uses one
    /// value.
    /// </summary>
    private volatile float _effectiveGain = 1f;
    private volatile bool _enabled;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public ReplayGainSampleProvider(ISampleProvider source)
    {
        _source = source;
    }

    /// <summary>
    /// For example, -6 dB gives 10^(-0.3) ≈ 0.501. +6 dB with a valid peak of 0.8 gives min(1.995,
    /// 1 / 0.8 = 1.25) = 1.25. A missing or non-finite gain resets the factor to 1.
    /// </summary>
    public void SetGain(float? gainDb, float? peak, float preAmpDb = DefaultPreAmpDb)
    {
        var db = gainDb.GetValueOrDefault() + preAmpDb;
        if (!gainDb.HasValue || !float.IsFinite(db))
        {
            _effectiveGain = 1f;
            return;
        }

        var linear = MathF.Pow(10f, db / 20f);
        if (!float.IsFinite(linear) || linear <= 0f)
        {
            _effectiveGain = 1f;
            return;
        }

        _effectiveGain = ReplayGainPlayback.ValidPeak(peak) is { } value
            ? Math.Min(linear, 1f / value)
            : linear;
    }

    public int Read(Span<float> buffer)
    {
        var n = _source.Read(buffer);
        var g = _effectiveGain;
        // When disabled, at end of stream, or at unity gain, the samples are returned untouched.
        if (!_enabled || n == 0 || g == 1f)
        {
            return n;
        }

        var span = buffer[..n];
        for (int i = 0; i < n; i++)
        {
            span[i] *= g;
            if (span[i] > 1f)
            {
                span[i] = 1f;
            }
            else if (span[i] < -1f)
            {
                span[i] = -1f;
            }
        }

        return n;
    }
}
