// Stand-in for the NAudio.Flac package (not served on NuGet here): a FLAC decoder written from
// PelvaZo's callers, giving little-endian PCM as an NAudio WaveStream.
using System.Numerics;
using NAudio.Wave;

namespace NAudio.Flac;

/// <summary>
/// Decodes a FLAC stream that starts at its "fLaC" marker. The stream must be seekable; the reader
/// owns and disposes it. Seeking backwards decodes again from the first frame.
/// </summary>
public sealed class FlacReader : WaveStream
{
    private readonly Stream _stream;
    private readonly BitReader _bits;
    private readonly long _firstFrameOffset;
    private readonly int _bitsPerSample;
    private readonly int _bytesPerSample;
    private readonly long _totalSamples;
    private int[][] _block;
    private long _blockStart;
    private int _blockSize;
    private int _blockPos;

    public FlacReader(Stream stream)
    {
        _stream = stream;
        var start = stream.Position;
        _bits = new BitReader(stream);
        if (_bits.ReadBits(32) != 0x664C6143) throw new InvalidDataException("Not a FLAC stream.");

        int sampleRate = 0, channels = 0, maxBlockSize = 0;
        bool last;
        do
        {
            last = _bits.ReadBits(1) == 1;
            var type = _bits.ReadBits(7);
            var length = (int)_bits.ReadBits(24);
            if (type == 0)
            {
                _bits.ReadBits(16);
                maxBlockSize = (int)_bits.ReadBits(16);
                _bits.ReadBits(24);
                _bits.ReadBits(24);
                sampleRate = (int)_bits.ReadBits(20);
                channels = (int)_bits.ReadBits(3) + 1;
                _bitsPerSample = (int)_bits.ReadBits(5) + 1;
                _totalSamples = ((long)_bits.ReadBits(4) << 32) | _bits.ReadBits(32);
                length -= 18;
            }
            while (length-- > 0) _bits.ReadBits(8);
        }
        while (!last);

        if (sampleRate == 0) throw new InvalidDataException("FLAC stream has no STREAMINFO.");
        _firstFrameOffset = start + _bits.BytesConsumed;
        _bytesPerSample = (_bitsPerSample + 7) / 8;
        WaveFormat = new WaveFormat(sampleRate, _bytesPerSample * 8, channels);
        _block = new int[channels][];
        for (int ch = 0; ch < channels; ch++) _block[ch] = new int[Math.Max(maxBlockSize, 1)];
    }

    public override WaveFormat WaveFormat { get; }

    public override long Length => _totalSamples * WaveFormat.BlockAlign;

    public override long Position
    {
        get => (_blockStart + _blockPos) * WaveFormat.BlockAlign;
        set
        {
            var target = Math.Max(0, value / WaveFormat.BlockAlign);
            if (target < _blockStart)
            {
                _stream.Position = _firstFrameOffset;
                _bits.Reset();
                _blockStart = _blockSize = _blockPos = 0;
            }
            while (target >= _blockStart + _blockSize && DecodeNextFrame())
            {
            }
            _blockPos = (int)Math.Min(target - _blockStart, _blockSize);
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var blockAlign = WaveFormat.BlockAlign;
        var written = 0;
        while (count - written >= blockAlign)
        {
            if (_blockPos >= _blockSize && !DecodeNextFrame()) break;
            var frames = Math.Min(_blockSize - _blockPos, (count - written) / blockAlign);
            var shift = _bytesPerSample * 8 - _bitsPerSample;
            for (int i = 0; i < frames; i++, _blockPos++)
            {
                for (int ch = 0; ch < _block.Length; ch++)
                {
                    var sample = _block[ch][_blockPos] << shift;
                    // 8-bit PCM is unsigned; wider samples are signed little-endian.
                    if (_bytesPerSample == 1) sample += 128;
                    for (int b = 0; b < _bytesPerSample; b++) buffer[offset + written++] = (byte)(sample >> (8 * b));
                }
            }
        }
        return written;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _stream.Dispose();
        base.Dispose(disposing);
    }

    private bool DecodeNextFrame()
    {
        _blockStart += _blockSize;
        _blockSize = _blockPos = 0;
        if (_totalSamples > 0 && _blockStart >= _totalSamples) return false;
        try
        {
            _blockSize = ReadFrame();
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    private int ReadFrame()
    {
        // Frames start byte-aligned with the 14-bit sync code 0xFFF8 (or 0xFFF9 for variable
        // block sizes).
        _bits.AlignToByte();
        uint previous = 0, current = _bits.ReadBits(8);
        while (previous != 0xFF || (current & 0xFE) != 0xF8)
        {
            previous = current;
            current = _bits.ReadBits(8);
        }

        var blockSizeCode = _bits.ReadBits(4);
        var sampleRateCode = _bits.ReadBits(4);
        var assignment = (int)_bits.ReadBits(4);
        _bits.ReadBits(4);
        // The frame or sample number, UTF-8 coded; only its length matters here.
        var first = _bits.ReadBits(8);
        for (var extra = BitOperations.LeadingZeroCount(~first << 24); extra > 1; extra--) _bits.ReadBits(8);

        var blockSize = blockSizeCode switch
        {
            1 => 192,
            >= 2 and <= 5 => 576 << (int)(blockSizeCode - 2),
            6 => (int)_bits.ReadBits(8) + 1,
            7 => (int)_bits.ReadBits(16) + 1,
            >= 8 => 256 << (int)(blockSizeCode - 8),
            _ => throw new InvalidDataException("Reserved FLAC block size."),
        };
        if (sampleRateCode == 12) _bits.ReadBits(8);
        else if (sampleRateCode is 13 or 14) _bits.ReadBits(16);
        _bits.ReadBits(8); // header CRC-8

        if (_block[0].Length < blockSize)
            for (int ch = 0; ch < _block.Length; ch++) _block[ch] = new int[blockSize];

        // Assignments 8 to 10 code one channel as a side channel, which needs one bit more.
        for (int ch = 0; ch < _block.Length; ch++)
        {
            var side = (assignment == 8 && ch == 1) || (assignment == 9 && ch == 0) || (assignment == 10 && ch == 1);
            ReadSubframe(_block[ch], blockSize, _bitsPerSample + (side ? 1 : 0));
        }

        var left = _block[0];
        var right = _block.Length > 1 ? _block[1] : left;
        for (int i = 0; i < blockSize; i++)
        {
            switch (assignment)
            {
                case 8: right[i] = left[i] - right[i]; break;
                case 9: left[i] += right[i]; break;
                case 10:
                    var mid = (left[i] << 1) | (right[i] & 1);
                    var sideValue = right[i];
                    left[i] = (mid + sideValue) >> 1;
                    right[i] = (mid - sideValue) >> 1;
                    break;
            }
        }

        _bits.AlignToByte();
        _bits.ReadBits(16); // frame CRC-16
        return blockSize;
    }

    private void ReadSubframe(int[] samples, int blockSize, int bitsPerSample)
    {
        _bits.ReadBits(1);
        var type = (int)_bits.ReadBits(6);
        var wasted = _bits.ReadBits(1) == 1 ? _bits.ReadUnary() + 1 : 0;
        bitsPerSample -= wasted;

        if (type == 0)
        {
            Array.Fill(samples, _bits.ReadSigned(bitsPerSample), 0, blockSize);
        }
        else if (type == 1)
        {
            for (int i = 0; i < blockSize; i++) samples[i] = _bits.ReadSigned(bitsPerSample);
        }
        else if (type is >= 8 and <= 12)
        {
            var order = type - 8;
            for (int i = 0; i < order; i++) samples[i] = _bits.ReadSigned(bitsPerSample);
            ReadResidual(samples, blockSize, order);
            for (int i = order; i < blockSize; i++)
            {
                samples[i] += order switch
                {
                    0 => 0,
                    1 => samples[i - 1],
                    2 => 2 * samples[i - 1] - samples[i - 2],
                    3 => 3 * samples[i - 1] - 3 * samples[i - 2] + samples[i - 3],
                    _ => 4 * samples[i - 1] - 6 * samples[i - 2] + 4 * samples[i - 3] - samples[i - 4],
                };
            }
        }
        else if (type >= 32)
        {
            var order = type - 31;
            for (int i = 0; i < order; i++) samples[i] = _bits.ReadSigned(bitsPerSample);
            var precision = (int)_bits.ReadBits(4) + 1;
            var shift = _bits.ReadSigned(5);
            var coefficients = new int[order];
            for (int j = 0; j < order; j++) coefficients[j] = _bits.ReadSigned(precision);
            ReadResidual(samples, blockSize, order);
            for (int i = order; i < blockSize; i++)
            {
                long sum = 0;
                for (int j = 0; j < order; j++) sum += (long)coefficients[j] * samples[i - 1 - j];
                samples[i] += (int)(sum >> shift);
            }
        }
        else
        {
            throw new InvalidDataException("Reserved FLAC subframe type.");
        }

        if (wasted > 0)
            for (int i = 0; i < blockSize; i++) samples[i] <<= wasted;
    }

    /// <summary>
    /// Reads the Rice-coded residual after the warm-up samples into samples[order..].
    /// </summary>
    private void ReadResidual(int[] samples, int blockSize, int order)
    {
        var method = _bits.ReadBits(2);
        var parameterBits = method == 0 ? 4 : 5;
        var escape = (1u << parameterBits) - 1;
        var partitionOrder = (int)_bits.ReadBits(4);
        var partitions = 1 << partitionOrder;
        var index = order;
        for (int p = 0; p < partitions; p++)
        {
            var count = (blockSize >> partitionOrder) - (p == 0 ? order : 0);
            var parameter = _bits.ReadBits(parameterBits);
            if (parameter == escape)
            {
                var rawBits = (int)_bits.ReadBits(5);
                for (int i = 0; i < count; i++) samples[index++] = _bits.ReadSigned(rawBits);
                continue;
            }
            for (int i = 0; i < count; i++)
            {
                var value = ((uint)_bits.ReadUnary() << (int)parameter) | _bits.ReadBits((int)parameter);
                samples[index++] = (int)(value >> 1) ^ -(int)(value & 1);
            }
        }
    }

    /// <summary>
    /// Reads big-endian bit fields from a stream through a byte buffer.
    /// </summary>
    private sealed class BitReader(Stream stream)
    {
        private readonly byte[] _buffer = new byte[64 * 1024];
        private int _length;
        private int _index;
        private ulong _cache;
        private int _cached;

        public long BytesConsumed { get; private set; }

        public void Reset()
        {
            _length = _index = _cached = 0;
            BytesConsumed = 0;
        }

        public uint ReadBits(int count)
        {
            if (count == 0) return 0;
            while (_cached < count) LoadByte();
            _cached -= count;
            return (uint)((_cache >> _cached) & ((1UL << count) - 1));
        }

        public int ReadSigned(int count)
            => count == 0 ? 0 : (int)(ReadBits(count) << (32 - count)) >> (32 - count);

        /// <summary>
        /// Counts zero bits up to the next one bit, which is consumed too.
        /// </summary>
        public int ReadUnary()
        {
            var zeros = 0;
            while (true)
            {
                if (_cached == 0) LoadByte();
                var rest = _cache & ((1UL << _cached) - 1);
                if (rest == 0)
                {
                    zeros += _cached;
                    _cached = 0;
                    continue;
                }
                var leading = BitOperations.LeadingZeroCount(rest) - (64 - _cached);
                _cached -= leading + 1;
                return zeros + leading;
            }
        }

        public void AlignToByte() => _cached -= _cached % 8;

        private void LoadByte()
        {
            if (_index == _length)
            {
                _length = stream.Read(_buffer, 0, _buffer.Length);
                _index = 0;
                if (_length <= 0)
                {
                    _length = 0;
                    throw new EndOfStreamException();
                }
            }
            _cache = (_cache << 8) | _buffer[_index++];
            _cached += 8;
            BytesConsumed++;
        }
    }
}
