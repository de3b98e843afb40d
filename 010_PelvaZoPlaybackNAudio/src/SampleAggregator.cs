/*
 * Passes samples from its source through unchanged while collecting a spectrum. Each frame is
 * downmixed to mono, shaped by a Hamming window, and placed into a 1024-point buffer. Once the
 * buffer is full, a forward FFT runs and FftCalculated is raised with the magnitudes of the first
 * 512 bins. _fftPos persists between reads, so one FFT block can span several Read calls.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace PelvaZo.Playback.NAudio;

public sealed class SampleAggregator : ISampleProvider
{
    private const int FftLength = 1024;
    private const int SpectrumBuckets = 512;

    private readonly ISampleProvider _source;
    private readonly Complex[] _fftBuffer = new Complex[FftLength];
    private int _fftPos;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public event EventHandler<float[]> FftCalculated;

    public SampleAggregator(ISampleProvider source)
    {
        _source = source;
    }

    public int Read(Span<float> buffer)
    {
        var n = _source.Read(buffer);
        var span = buffer[..n];
        var channels = WaveFormat.Channels;

        for (int i = 0; i < n; i += channels)
        {
            var monoSample = 0f;
            // A partial trailing frame is still divided by the full channel count, so its missing
            // channels count as silence.
            for (int ch = 0; ch < channels && i + ch < n; ch++)
            {
                monoSample += span[i + ch];
            }
            monoSample /= channels;

            _fftBuffer[_fftPos].X = monoSample * (float)FastFourierTransform.HammingWindow(_fftPos, FftLength);
            _fftBuffer[_fftPos].Y = 0;
            _fftPos++;

            if (_fftPos >= FftLength)
            {
                _fftPos = 0;
                // log2(1024) = 10 passes. The window index restarts at 0, so the next block gets
                // the same window shape.
                FastFourierTransform.FFT(true, (int)Math.Log(FftLength, 2.0), _fftBuffer);

                // A new array is made for each event, so a handler can keep it after returning.
                var result = new float[SpectrumBuckets];
                for (int j = 0; j < SpectrumBuckets; j++)
                {
                    var magnitude = (float)Math.Sqrt(
                        _fftBuffer[j].X * _fftBuffer[j].X +
                        _fftBuffer[j].Y * _fftBuffer[j].Y);
                    result[j] = magnitude;
                }

                // Raised synchronously on the thread that calls Read, in the middle of the sample
                // loop.
                FftCalculated?.Invoke(this, result);
            }
        }

        return n;
    }
}
