/*
 * Keeps certificate passwords as a JSON object mapping reference keys to passwords, all in one
 * file. Every public call takes the same semaphore and reads the whole file; writes save the whole
 * map back, so calls on one instance are serialized. On Windows, values are stored encrypted with
 * DPAPI for the current user behind a version prefix. Elsewhere they are written as plaintext in a
 * file restricted to the owner.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelvaZo.Remote.Server.Abstractions;

namespace PelvaZo.Remote.Server.Security;

public sealed class FileBackedCertificatePasswordStore : ICertificatePasswordStore
{
    private readonly string _path;
    /// <summary>
    /// Serializes the load-modify-save sequences of this instance; as a SemaphoreSlim it does not
    /// coordinate with other processes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Ciphertext is on-disk-only. The version tag lets us migrate to a
    // different OS facility later without silently misinterpreting old blobs.
    private const string ProtectedPrefix = "dpapi:v1:";

    public FileBackedCertificatePasswordStore(string filePath)
    {
        _path = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    public async ValueTask<string?> TryGetAsync(string refKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(refKey);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var map = await LoadLocked(ct).ConfigureAwait(false);
            return map.TryGetValue(refKey, out var pw) ? pw : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask SetAsync(string refKey, string password, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(refKey);
        ArgumentNullException.ThrowIfNull(password);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var map = await LoadLocked(ct).ConfigureAwait(false);
            // Adding or replacing one key rewrites the file with every entry, protecting each
            // value again.
            map[refKey] = password;
            await SaveLocked(map, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask RemoveAsync(string refKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(refKey);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var map = await LoadLocked(ct).ConfigureAwait(false);
            // Removing a key that is not present leaves the file untouched.
            if (map.Remove(refKey))
                await SaveLocked(map, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The caller must hold _gate. A missing, empty, unparsable or JSON-null file yields an empty
    /// map, and a later write then replaces the file with only the entries held in memory.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadLocked(CancellationToken ct)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(_path))
            return result;

        var bytes = await File.ReadAllBytesAsync(_path, ct).ConfigureAwait(false);
        if (bytes.Length == 0)
            return result;

        Dictionary<string, string>? raw;
        try
        {
            raw = JsonSerializer.Deserialize<Dictionary<string, string>>(bytes);
        }
        catch (JsonException)
        {
            // Corrupt file → start fresh rather than crashing startup.
            return result;
        }
        if (raw is null) return result;

        var rewroteAtRest = false;
        foreach (var (k, v) in raw)
        {
            // Prefixed entries that can't be decrypted are left out of the result. On non-Windows
            // hosts this is every prefixed entry, because TryUnprotect returns null there.
            if (v.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            {
                var unprotected = TryUnprotect(v);
                if (unprotected != null)
                    result[k] = unprotected;
                // else: entry unreadable (different OS account, etc.) — drop it.
                continue;
            }
            // Legacy plaintext entry from a build before we wired DPAPI in.
            // Migrate it on first read so the operator doesn't have to
            // re-import every cert after upgrading.
            result[k] = v;
            // Only on Windows does a plaintext entry trigger a rewrite, because only there does
            // saving turn it into a protected value.
            if (OperatingSystem.IsWindows())
                rewroteAtRest = true;
        }

        if (rewroteAtRest)
        {
            // The rewrite protects every entry that was loaded. If it fails with an IOException,
            // the plaintext stays on disk until a later Set, or a Remove of an existing key, saves
            // the map.
            try { await SaveLocked(result, ct).ConfigureAwait(false); }
            catch (IOException) { /* best-effort; will rewrite on next mutation */ }
        }

        return result;
    }

    private async Task SaveLocked(Dictionary<string, string> map, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var protectedMap = new Dictionary<string, string>(map.Count, StringComparer.Ordinal);
        foreach (var (k, v) in map)
            protectedMap[k] = Protect(v);

        var bytes = JsonSerializer.SerializeToUtf8Bytes(protectedMap);
        // Mode 0600 (owner-read/write only) on POSIX hosts.
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        // UnixCreateMode only applies when the file is newly created, so TryHardenPermissions
        // below also narrows the permissions of a file that already exists.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;

        await using (var fs = new FileStream(_path, options))
            await fs.WriteAsync(bytes, ct).ConfigureAwait(false);

        TryHardenPermissions(_path);
    }

    // Windows DPAPI under the current user account. Other OSes pass
    // through plaintext, relying on the owner-only file permissions.
    private static string Protect(string plain)
    {
        if (!OperatingSystem.IsWindows())
            return plain;
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
        // The stored form is the prefix followed by the Base64 of the DPAPI blob; TryUnprotect
        // strips exactly this prefix before decoding.
        return ProtectedPrefix + Convert.ToBase64String(bytes);
    }

    private static string? TryUnprotect(string stored)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            // Invalid Base64, or a blob DPAPI can't decrypt, both yield null, so LoadLocked drops
            // the entry instead of failing.
            var blob = Convert.FromBase64String(stored[ProtectedPrefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static void TryHardenPermissions(string path)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            return;
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        catch
        {
            // Exotic/non-POSIX FS: skip silently.
        }
    }
}
