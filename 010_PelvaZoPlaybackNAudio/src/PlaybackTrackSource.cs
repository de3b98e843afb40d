/*
 * Decodes a local WAV or FLAC track into float samples for gapless playback. Samples pass through
 * a fixed chain: raw decoder output, served first from an optional prebuffered prefix, then the
 * shared volume and equalizer state, then ReplayGain, then volume normalization. Read counts the
 * samples that leave the chain, and Position is derived from that count plus the start point of
 * the last seek. CreateAsync builds the source on a worker thread, Seek rebuilds the chain, and
 * Dispose releases the reader.
 */
using PelvaZo.Domain.Models;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Flac;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PelvaZo.Playback.NAudio;

public sealed class PlaybackTrackSource : ISampleProvider, IDisposable
{
    private readonly WaveStream _reader;
    private readonly ISampleProvider _raw;
    private readonly SharedPlaybackDspState _shared;
    /// <summary>
    /// Head of the chain that Read pulls from. Seek replaces it, so the normalization envelope
    /// starts fresh after each jump.
    /// </summary>
    private VolumeNormalizationSampleProvider _processed;
    private ReplayGainSampleProvider _gain;
    /// <summary>
    /// These three settings are kept so that CreateProcessingChain, when called from Seek, rebuilds
    /// the chain with the latest values from ConfigureGain.
    /// </summary>
    private ReplayGainSelection _gainSelection;
    private bool _replayGainEnabled;
    private bool _normalizationRequested;
    private readonly TimeSpan _duration;
    /// <summary>
    /// Samples decoded ahead of time in the constructor. ReadRaw hands them out through
    /// _prefixOffset before it reads from the decoder again.
    /// </summary>
    private float[] _prefix = [];
    private int _prefixOffset;
    /// <summary>
    /// Interleaved samples delivered since the last start point. Interlocked access keeps the
    /// 64-bit value from being read torn.
    /// </summary>
    private long _deliveredSamples;
    private TimeSpan _start;
    private int _disposed;

    public PlaybackTrackRequest Request { get; }
    public WaveFormat WaveFormat => _raw.WaveFormat;
    public TimeSpan Duration => _duration;
    /// <summary>
    /// For example, 88,200 delivered samples of 44,100 Hz stereo give 88,200 / 2 / 44,100 = 1
    /// second after _start.
    /// </summary>
    public TimeSpan Position => _start + TimeSpan.FromSeconds(
        Interlocked.Read(ref _deliveredSamples) / (double)WaveFormat.Channels / WaveFormat.SampleRate);
    public int BufferedSampleCount => _prefix.Length - _prefixOffset;

    private PlaybackTrackSource(
        PlaybackTrackRequest request,
        WaveStream reader,
        SharedPlaybackDspState shared,
        TimeSpan position,
        bool prebuffer,
        CancellationToken ct)
    {
        Request = request;
        _gainSelection = request.Gain;
        _replayGainEnabled = request.ReplayGainEnabled;
        _normalizationRequested = request.NormalizationRequested;
        _reader = reader;
        _duration = reader.TotalTime;
        // AudioFileReader already implements ISampleProvider. Other readers, such as FlacReader,
        // are converted with ToSampleProvider.
        _raw = reader is AudioFileReader file ? file : reader.ToSampleProvider();
        _shared = shared;
        // The first track fixes the shared format. Any later track with a different sample rate or
        // channel count throws here.
        shared.Bind(WaveFormat);
        SetReaderPosition(position);
        // The start point is read back from the reader after positioning, so Position follows the
        // block-aligned offset the reader actually reached.
        _start = _reader.CurrentTime;
        if (prebuffer)
        {
            // One second of samples, capped at 262,144. For example, 48,000 Hz stereo gives
            // 96,000, while 192,000 Hz stereo (384,000) is capped.
            int capacity = Math.Min(
                checked(WaveFormat.SampleRate * WaveFormat.Channels), 262_144);
            // Trims the capacity to whole frames. For example, with 6 channels, 262,144 becomes
            // 262,140.
            capacity -= capacity % WaveFormat.Channels;
            var buffer = new float[capacity];
            int filled = 0;
            while (filled < capacity)
            {
                ct.ThrowIfCancellationRequested();
                // Fills the rest of the buffer. The decoder may return fewer samples than asked
                // for, so the loop runs until the buffer is full or a read returns 0.
                int n = _raw.Read(buffer.AsSpan(filled));
                if (n == 0)
                {
                    break;
                }

                if (n % WaveFormat.Channels != 0)
                {
                    throw new InvalidDataException(
                        "Decoder returned an incomplete frame.");
                }

                filled += n;
            }

            // An empty file is rejected only when prebuffering. Without a prebuffer, it simply
            // reads as 0 samples.
            if (filled == 0)
            {
                throw new InvalidDataException("Audio source contains no frames.");
            }

            // When the stream ended early, the buffer is trimmed to the filled length so
            // BufferedSampleCount counts only real samples.
            _prefix = filled == capacity ? buffer : buffer[..filled];
        }

        // A cancellation thrown here reaches the catch in CreateAsync, which disposes the reader.
        ct.ThrowIfCancellationRequested();
        _processed = CreateProcessingChain();
    }

    /// <summary>
    /// Wraps DspSource in ReplayGain and puts normalization on top. Normalization is enabled only
    /// when it was requested and ReplayGain is not already applying a gain, either because
    /// ReplayGain is off or because the selection has no gain.
    /// </summary>
    private VolumeNormalizationSampleProvider CreateProcessingChain()
    {
        var gain = _gainSelection;
        _gain = new ReplayGainSampleProvider(new DspSource(this));
        _gain.SetGain(gain.GainDb, gain.Peak);
        _gain.Enabled = _replayGainEnabled;
        return new VolumeNormalizationSampleProvider(_gain)
        {
            Enabled = _normalizationRequested &&
                (!_replayGainEnabled || !gain.HasGain)
        };
    }

    /// <summary>
    /// Picks FlacReader for a .flac extension (any letter case) and AudioFileReader at volume 1 for
    /// anything else.
    /// </summary>
    public static Task<PlaybackTrackSource> CreateAsync(
        PlaybackTrackRequest request,
        SharedPlaybackDspState shared,
        TimeSpan position,
        bool prebuffer,
        CancellationToken cancellationToken)
    {
        return CreateAsync(
            request,
            shared,
            position,
            prebuffer,
            cancellationToken,
            () =>
                Path.GetExtension(request.Track.FilePath)
                    .Equals(".flac", StringComparison.OrdinalIgnoreCase)
                ? new FlacReader(
                    FlacStreamHelper.OpenFlacStream(request.Track.FilePath))
                : new AudioFileReader(request.Track.FilePath) { Volume = 1f });
    }

    /// <summary>
    /// The token is also passed to Task.Run, so a token cancelled before the work starts gives a
    /// cancelled task without opening the file.
    /// </summary>
    internal static Task<PlaybackTrackSource> CreateAsync(
        PlaybackTrackRequest request,
        SharedPlaybackDspState shared,
        TimeSpan position,
        bool prebuffer,
        CancellationToken cancellationToken,
        Func<WaveStream> readerFactory)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            _ = request.Track.FilePath;
            if (!IsEligible(request))
            {
                throw new NotSupportedException(
                    "Gapless playback supports local WAV and FLAC.");
            }

            // The reader belongs to the new source only when construction succeeds. On any
            // failure, it is disposed here and the exception is rethrown.
            WaveStream reader = null;
            try
            {
                reader = readerFactory();
                return new PlaybackTrackSource(
                    request,
                    reader,
                    shared,
                    position,
                    prebuffer,
                    cancellationToken);
            }
            catch
            {
                reader?.Dispose();
                throw;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Rejects paths starting with a double backslash and absolute URIs that are not file URIs.
    /// Relative paths fail Uri.TryCreate and so pass that check. Only .wav and .flac extensions are
    /// accepted, in any letter case.
    /// </summary>
    public static bool IsEligible(PlaybackTrackRequest request)
    {
        var value = request.Track.FilePath;
        var extension = Path.GetExtension(value);
        return !value.StartsWith(@"\\") &&
               (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.IsFile) &&
               (extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".flac", StringComparison.OrdinalIgnoreCase));
    }

    public int Read(Span<float> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        // Only whole frames are requested. For example, a 5-slot buffer for stereo asks for 4
        // samples, and a 1-slot buffer returns 0 without reading.
        int requested = buffer.Length - buffer.Length % WaveFormat.Channels;
        if (requested == 0)
        {
            return 0;
        }
        int n = _processed.Read(buffer[..requested]);
        Interlocked.Add(ref _deliveredSamples, n);
        return n;
    }

    /// <summary>
    /// While prefix samples remain, returns only those, even if the buffer is larger, so a read at
    /// the prefix boundary comes back short. The decoder is used only after the prefix is used up.
    /// </summary>
    private int ReadRaw(Span<float> buffer)
    {
        int cached = Math.Min(buffer.Length, BufferedSampleCount);
        if (cached > 0)
        {
            _prefix.AsSpan(_prefixOffset, cached).CopyTo(buffer);
            _prefixOffset += cached;
            return cached;
        }
        int read = _raw.Read(buffer);
        if (read % WaveFormat.Channels != 0)
        {
            throw new InvalidDataException("Decoder returned an incomplete frame.");
        }
        return read;
    }

    /// <summary>
    /// Updates the live chain and stores the values so that a later Seek rebuilds the chain with
    /// them.
    /// </summary>
    internal void ConfigureGain(ReplayGainSelection gain, bool enabled, bool normalize)
    {
        _gainSelection = gain;
        _replayGainEnabled = enabled;
        _normalizationRequested = normalize;
        _gain.SetGain(gain.GainDb, gain.Peak);
        _gain.Enabled = enabled;
        _processed.Enabled = normalize && (!enabled || !gain.HasGain);
    }

    private void SetReaderPosition(TimeSpan position)
    {
        // Clamps to [0, Duration], rounds to a frame index, and converts it to bytes with
        // BlockAlign, capped at the stream length. For example, 1.5 s at 44,100 Hz is frame
        // 66,150; with 16-bit stereo (BlockAlign 4) that is byte 264,600.
        var clamped = TimeSpan.FromTicks(Math.Clamp(position.Ticks, 0, Duration.Ticks));
        long sample = (long)Math.Round(clamped.TotalSeconds * WaveFormat.SampleRate);
        _reader.Position = Math.Min(sample * _reader.WaveFormat.BlockAlign, _reader.Length);
    }

    /// <summary>
    /// Drops the prefix, repositions the reader, resets the delivered count, and rebuilds both the
    /// shared equalizer and the local chain, so no filter or envelope history from before the jump
    /// carries over.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        _prefix = [];
        _prefixOffset = 0;
        SetReaderPosition(position);
        _start = _reader.CurrentTime;
        Interlocked.Exchange(ref _deliveredSamples, 0);
        // The DSP state is shared, so this replaces the equalizer for every source that uses the
        // same state object.
        _shared.Reset();
        _processed = CreateProcessingChain();
    }

    public void Dispose()
    {
        // The exchange makes Dispose run only once. After it, Read and Seek throw
        // ObjectDisposedException.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _reader.Dispose();
        }
    }

    /// <summary>
    /// Adapts ReadRaw into an ISampleProvider and applies the shared volume and equalizer in place
    /// before ReplayGain sees the samples.
    /// </summary>
    private sealed class DspSource(PlaybackTrackSource owner) : ISampleProvider
    {
        public WaveFormat WaveFormat => owner.WaveFormat;
        public int Read(Span<float> buffer)
        {
            var n = owner.ReadRaw(buffer);
            owner._shared.Process(buffer[..n]);
            return n;
        }
    }
}
