using NAudio.Wave;

namespace PelvaZo.Playback.NAudio;

/// <summary>
/// Spreads a mono or stereo source over an output with more channels, in the usual speaker order
/// (front left, front right, centre, LFE, then surround pairs): the source's channels go to the
/// front, centre gets their average, LFE stays silent and each surround pair repeats the front.
/// </summary>
public sealed class MultichannelUpmixProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private float[] _sourceBuffer = [];

    public MultichannelUpmixProvider(ISampleProvider source, int channels)
    {
        _source = source;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, channels);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(Span<float> buffer)
    {
        var inChannels = _source.WaveFormat.Channels;
        var outChannels = WaveFormat.Channels;
        var frames = buffer.Length / outChannels;
        if (_sourceBuffer.Length < frames * inChannels) _sourceBuffer = new float[frames * inChannels];
        var read = _source.Read(_sourceBuffer.AsSpan(0, frames * inChannels)) / inChannels;

        for (int f = 0; f < read; f++)
        {
            var input = _sourceBuffer.AsSpan(f * inChannels, inChannels);
            var output = buffer.Slice(f * outChannels, outChannels);
            var left = input[0];
            var right = inChannels > 1 ? input[1] : left;
            for (int ch = 0; ch < outChannels; ch++)
            {
                output[ch] = ch switch
                {
                    _ when ch < inChannels => input[ch],
                    2 => (left + right) / 2f,
                    3 => 0f,
                    _ => ch % 2 == 0 ? left : right,
                };
            }
        }
        return read * outChannels;
    }
}
