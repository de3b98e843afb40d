using System.IO.Abstractions;
using System.Security.Cryptography;

namespace PelvaZo.Services.LibraryScanning;

/// <summary>
/// Content hash of a library file, stored as the track's FileHash so a scan can tell a changed
/// file from an unchanged one.
/// </summary>
public sealed class FileHashService(IFileSystem fileSystem)
{
    /// <summary>
    /// Lower-case hex SHA-256 of the whole file.
    /// </summary>
    public async Task<string> ComputeHashAsync(string filePath, CancellationToken ct = default)
    {
        await using var stream = fileSystem.File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }
}
