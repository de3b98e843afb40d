/*
 * Computes a normalized peak envelope of an audio file for waveform display, on a worker thread.
 * The reader is chosen by file extension: Vorbis for .ogg, FlacReader for .flac, and
 * AudioFileReader otherwise. If the file cannot be opened, the result is an all-zero array of the
 * requested length. Otherwise the samples are split into equal buckets, each bucket keeps its
 * largest absolute value, and all buckets are divided by the loudest one, so the loudest bucket
 * becomes 1.
 */
using PelvaZo.Domain.Interfaces;
using NAudio.Flac;
using NAudio.Vorbis;
using NAudio.Wave;

namespace PelvaZo.Playback.NAudio;

public sealed class WaveformService : IWaveformService
{
    public Task<float[]> GetPeaksAsync(string filePath, int buckets = 250)
    {
        return Task.Run(() => ComputePeaks(filePath, buckets));
    }

    private static float[] ComputePeaks(string filePath, int buckets)
    {
        WaveStream reader;
        try
        {
            reader = OpenReader(filePath);
        }
        catch
        {
            // Only errors while opening the file are turned into silence. Errors during reading
            // propagate to the returned task.
            return new float[buckets];
        }

        using (reader)
        {
            return ReadPeaks(reader, buckets);
        }
    }

    private static float[] ReadPeaks(WaveStream reader, int buckets)
    {
        var sampleProvider = reader.ToSampleProvider();
        // Converts the byte length into a sample count using the reader's own format. For example,
        // 10 s of 44.1 kHz 16-bit stereo is 1,764,000 bytes / 2 = 882,000 samples, which at 250
        // buckets is 3,528 samples per bucket.
        var totalSamples = reader.Length / (reader.WaveFormat.BitsPerSample / 8);
        // Each bucket counts interleaved samples, so the buckets span the whole file; at least one
        // sample per bucket is guaranteed.
        var samplesPerBucket = Math.Max(1, totalSamples / buckets);

        var buffer = new float[4096];
        var peaks = new float[buckets];
        var currentBucket = 0;
        var samplesInBucket = 0L;
        var bucketPeak = 0f;

        int read;
        // Stops once every bucket is filled. Samples past buckets × samplesPerBucket are ignored,
        // and a last bucket that never fills stays 0.
        while (currentBucket < buckets && (read = sampleProvider.Read(buffer.AsSpan())) > 0)
        {
            for (int i = 0; i < read && currentBucket < buckets; i++)
            {
                var amplitude = Math.Abs(buffer[i]);
                if (amplitude > bucketPeak)
                {
                    bucketPeak = amplitude;
                }

                samplesInBucket++;

                if (samplesInBucket >= samplesPerBucket)
                {
                    peaks[currentBucket++] = bucketPeak;
                    bucketPeak = 0f;
                    samplesInBucket = 0;
                }
            }
        }

        // The guard keeps Max from running on an empty array when buckets is 0. An all-silent file
        // skips the division and stays all zero.
        var maxPeak = peaks.Length > 0 ? peaks.Max() : 1f;
        if (maxPeak > 0f)
        {
            for (int i = 0; i < peaks.Length; i++)
            {
                peaks[i] /= maxPeak;
            }
        }

        return peaks;
    }

    private static WaveStream OpenReader(string filePath)
    {
        // The extension check ignores letter case.
        if (filePath.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
        {
            return new VorbisWaveReader(filePath);
        }
        if (filePath.EndsWith(".flac", StringComparison.OrdinalIgnoreCase))
        {
            return new FlacReader(FlacStreamHelper.OpenFlacStream(filePath));
        }
        return new AudioFileReader(filePath);
    }
}
