using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Playback.LibVlc;

/// <summary>
/// Decodes a file with LibVLC into mono 16-bit PCM at 8 kHz (a stream output runs faster than
/// playback) and returns normalized peak bars; null when LibVLC cannot decode the file.
/// </summary>
public sealed class LibVlcWaveformService(LibVlcPlayerFactory factory) : IWaveformService
{
    public async Task<float[]?> GetPeaksAsync(string filePath, int buckets = 250)
    {
        var pcmPath = Path.Combine(Path.GetTempPath(), $"pelvazo-peaks-{Guid.NewGuid():N}.pcm");
        try
        {
            if (!await DecodeAsync(filePath, pcmPath).ConfigureAwait(false) || !File.Exists(pcmPath))
                return null;
            var bytes = await File.ReadAllBytesAsync(pcmPath).ConfigureAwait(false);
            var samples = MemoryMarshal.Cast<byte, short>(bytes.AsSpan(0, bytes.Length & ~1));
            return samples.IsEmpty ? null : ComputePeaks(samples, buckets);
        }
        finally
        {
            File.Delete(pcmPath);
        }
    }

    private async Task<bool> DecodeAsync(string filePath, string pcmPath)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var media = new Media(factory.LibVLC, filePath, FromType.FromPath);
        media.AddOption(":sout=#transcode{acodec=s16l,channels=1,samplerate=8000}" +
                        $":std{{access=file,mux=raw,dst=\"{pcmPath}\"}}");
        // Cover art and subtitles would otherwise be muxed into the raw audio.
        media.AddOption(":no-sout-video");
        media.AddOption(":no-sout-spu");
        using var player = factory.CreateMediaPlayer();
        player.EndReached += (_, _) => done.TrySetResult(true);
        player.EncounteredError += (_, _) => done.TrySetResult(false);
        if (!player.Play(media)) return false;
        var decoded = await done.Task.ConfigureAwait(false);
        player.Stop();
        return decoded;
    }

    private static float[] ComputePeaks(ReadOnlySpan<short> samples, int buckets)
    {
        var peaks = new float[buckets];
        var perBucket = Math.Max(1, samples.Length / buckets);
        for (int i = 0; i < samples.Length && i / perBucket < buckets; i++)
        {
            var amplitude = Math.Abs(samples[i] / 32768f);
            ref var peak = ref peaks[i / perBucket];
            if (amplitude > peak) peak = amplitude;
        }

        // Scaled so the loudest bar is 1; silence stays zero.
        var max = peaks.Length > 0 ? peaks.Max() : 0f;
        if (max > 0f)
            for (int i = 0; i < peaks.Length; i++) peaks[i] /= max;
        return peaks;
    }
}
