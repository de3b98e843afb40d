// Stand-in for the NAudio.Vorbis package (not served on NuGet here): an NAudio WaveStream over the
// served NVorbis decoder, with only the members PelvaZo's playback calls.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

/// <summary>
/// Decodes an Ogg Vorbis file to 32-bit float samples.
/// </summary>
public sealed class VorbisWaveReader : WaveStream, ISampleProvider
{
    private readonly VorbisReader _reader;
    private float[] _samples = [];

    public VorbisWaveReader(string fileName)
    {
        _reader = new VorbisReader(fileName);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    public override long Length => _reader.TotalSamples * WaveFormat.BlockAlign;

    public override long Position
    {
        get => _reader.SamplePosition * WaveFormat.BlockAlign;
        set => _reader.SamplePosition = Math.Clamp(value / WaveFormat.BlockAlign, 0, _reader.TotalSamples);
    }

    public int Read(Span<float> buffer)
    {
        // NVorbis reads whole frames only.
        var count = buffer.Length - buffer.Length % WaveFormat.Channels;
        return count == 0 ? 0 : _reader.ReadSamples(buffer[..count]);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var floats = count / WaveFormat.BlockAlign * WaveFormat.Channels;
        if (_samples.Length < floats) _samples = new float[floats];
        var read = Read(_samples.AsSpan(0, floats));
        Buffer.BlockCopy(_samples, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}
