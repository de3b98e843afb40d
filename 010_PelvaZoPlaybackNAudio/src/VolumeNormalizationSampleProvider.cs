/*
 * Acts as an automatic gain control that steers loudness toward an RMS of 0.15. For each frame, it
 * computes the RMS, follows it with a slow envelope (0.001 rising, 0.0005 falling), and derives a
 * target gain limited to ±12 dB (about 0.251 to 3.981). The applied gain itself moves toward that
 * target by 0.0005 per frame, and samples are clipped to [-1, 1]. The envelope and gain persist
 * between reads and reset only with a new instance.
 */
using NAudio.Wave;

namespace PelvaZo.Playback.NAudio;

public sealed class VolumeNormalizationSampleProvider(ISampleProvider source) : ISampleProvider
{
    private const float TargetRms = 0.15f;
    private const float MaxGainDb = 12f;
    private const float MinGainDb = -12f;

    private const float AttackCoeff = 0.001f;
    private const float ReleaseCoeff = 0.0005f;
    private const float FloorRms = 0.0001f;

    private static readonly float MaxGainLinear = MathF.Pow(10f, MaxGainDb / 20f);
    private static readonly float MinGainLinear = MathF.Pow(10f, MinGainDb / 20f);

    private readonly ISampleProvider _source = source;

    private float _rmsEnvelope;
    private float _currentGain = 1f;
    /// <summary>
    /// Starts enabled, so callers have to turn normalization off explicitly.
    /// </summary>
    private volatile bool _enabled = true;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public int Read(Span<float> buffer)
    {
        var n = _source.Read(buffer);

        if (!_enabled || n == 0)
        {
            return n;
        }

        var span = buffer[..n];
        var channels = WaveFormat.Channels;

        for (int i = 0; i < n; i += channels)
        {
            var sumSquares = 0f;
            for (int ch = 0; ch < channels && i + ch < n; ch++)
            {
                var sample = span[i + ch];
                sumSquares += sample * sample;
            }

            // Divides by the full channel count even for a partial trailing frame.
            var blockRms = MathF.Sqrt(sumSquares / channels);

            // A louder frame pulls the envelope up twice as fast as a quieter one lets it fall.
            var coeff = blockRms > _rmsEnvelope ? AttackCoeff : ReleaseCoeff;
            _rmsEnvelope += coeff * (blockRms - _rmsEnvelope);

            float desiredGain;
            // Near silence, the gain is held rather than raised, so quiet passages are not boosted
            // toward the target.
            if (_rmsEnvelope < FloorRms)
            {
                desiredGain = _currentGain;
            }
            else
            {
                // For example, an envelope of 0.05 gives 0.15 / 0.05 = 3.0, which is within
                // limits. An envelope of 0.01 gives 15, which is clamped to about 3.981.
                desiredGain = TargetRms / _rmsEnvelope;
                desiredGain = Math.Clamp(desiredGain, MinGainLinear, MaxGainLinear);
            }

            // The gain moves 0.05% of the remaining distance per frame. At 44,100 frames per
            // second, it covers most of the way in a few hundredths of a second.
            _currentGain += ReleaseCoeff * (desiredGain - _currentGain);

            for (int ch = 0; ch < channels && i + ch < n; ch++)
            {
                span[i + ch] *= _currentGain;
                if (span[i + ch] > 1f)
                {
                    span[i + ch] = 1f;
                }
                else if (span[i + ch] < -1f)
                {
                    span[i + ch] = -1f;
                }
            }
        }

        return n;
    }
}
