/*
 * Keeps a single bearer token as trimmed text in one file, generating a random one when asked to
 * create or regenerate it. All public methods run under one per-instance semaphore. Reads return
 * the trimmed file contents. Writes replace the file with a fresh token; on Linux and macOS the
 * file is made owner read/write only.
 */
using System.IO;
using System.Security.Cryptography;
using PelvaZo.Remote.Server.Abstractions;

namespace PelvaZo.Remote.Server.Security;

public sealed class FileBackedSecureTokenStore : ISecureTokenStore
{
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileBackedSecureTokenStore(string filePath)
    {
        _path = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    public async ValueTask<string> GetOrCreateAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (File.Exists(_path))
            {
                var stored = await File.ReadAllTextAsync(_path, ct).ConfigureAwait(false);
                var trimmed = stored.Trim();
                // A file that is empty or only whitespace is treated like a missing one and gets a
                // new token.
                if (!string.IsNullOrEmpty(trimmed))
                    return trimmed;
            }

            return await WriteNewLocked(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask<string?> TryGetAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_path))
                return null;
            var stored = await File.ReadAllTextAsync(_path, ct).ConfigureAwait(false);
            var trimmed = stored.Trim();
            // Unlike GetOrCreateAsync, a missing or blank file returns null and nothing is
            // written.
            return string.IsNullOrEmpty(trimmed) ? null : trimmed;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask<string> RegenerateAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Unconditionally replaces the stored token with a new one, even when the file already
            // holds a valid token.
            return await WriteNewLocked(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask ClearAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Caller must hold the gate. On POSIX hosts the file is created owner-only before the token is
    /// written.
    /// </summary>
    private async Task<string> WriteNewLocked(CancellationToken ct)
    {
        var token = GenerateToken();
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // FileMode.Create truncates an existing file, so the old token is fully replaced even if
        // it was longer than the new one.
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            // UnixCreateMode only takes effect when the file is created, so an existing file is
            // narrowed to owner-only before it is truncated and the new token is written.
            if (File.Exists(_path))
                TryHardenPermissions(_path);
        }
        await using (var writer = new StreamWriter(_path, options))
        {
            await writer.WriteAsync(token.AsMemory(), ct).ConfigureAwait(false);
        }
        // Repeated after the write as a second pass; both calls swallow chmod failures.
        TryHardenPermissions(_path);
        return token;
    }

    internal static string GenerateToken()
    {
        // 32 random bytes encode to 44 Base64 chars with one '=' of padding, so the token is 43
        // chars.
        var bytes = RandomNumberGenerator.GetBytes(32);
        // URL-safe Base64 (no '+', '=', '/') — lets operators paste the token
        // into a query string or another CLI without escaping concerns.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static void TryHardenPermissions(string path)
    {
        // Only POSIX hosts get an explicit `chmod 600`.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            return;
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        catch
        {
            // Some FS types (FAT, exFAT, certain network mounts) reject chmod.
        }
    }
}
