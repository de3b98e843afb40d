/*
 * Computes a file's fingerprint, its length plus an uppercase hex SHA-256 hash, by streaming the
 * bytes through a pooled buffer. The path overload opens the file for shared reading and passes
 * the stream to the static overload. That overload hashes the bytes, reports progress, and checks
 * that the length did not change.
 */
using System.Buffers;
using System.IO.Abstractions;
using System.Security.Cryptography;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.DapSync;

/// <summary>
/// Computes a file fingerprint (length and SHA-256 hash) by reading every byte, reporting progress
/// and failing if the file changes while it is being read.
/// </summary>
public sealed class DapFileFingerprinting
{
    private const int DefaultBufferSize = 81920;

    private readonly IFileSystem _files;
    public DapFileFingerprinting(IFileSystem files) => _files = files;

    public async Task<DapFileFingerprint> ReadAsync(string path, CancellationToken ct, Action<long, long>? progress = null)
    {
        ct.ThrowIfCancellationRequested();
        await using var stream = _files.FileStream.New(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: DefaultBufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        return await ReadAsync(stream, ct, progress);
    }

    internal static async Task<DapFileFingerprint> ReadAsync(Stream stream, CancellationToken ct, Action<long, long>? progress = null)
    {
        ct.ThrowIfCancellationRequested();
        var length = stream.Length;
        var processed = 0L;
        progress?.Invoke(0, length);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(DefaultBufferSize);
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Rent may return a larger array, so each read is capped at DefaultBufferSize.
                var read = await stream.ReadAsync(buffer.AsMemory(0, DefaultBufferSize), ct).ConfigureAwait(false);
                if (read == 0) break;
                hash.AppendData(buffer, 0, read);
                processed += read;
                // Progress stops short of the total here, so the (length, length) report comes
                // only once, after the hash and the change check succeed.
                if (processed < length)
                    progress?.Invoke(processed, length);
            }

            ct.ThrowIfCancellationRequested();
            // A 100-byte file that grows to 120 bytes mid-read fails here.
            if (stream.Length != length || processed != length)
                throw new IOException("File changed while being verified.");

            var finalHash = Convert.ToHexString(hash.GetHashAndReset());
            progress?.Invoke(length, length);
            return new DapFileFingerprint(length, finalHash);
        }
        finally
        {
            // Runs on cancellation and IOException too, so the pool always gets the buffer back.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
