// Stand-in for the maker's SyntaxCircus.Credentials package, which no registry serves: the
// members PelvaZo calls, over a JSON file readable by the current user only, in place of the
// operating system's keyring.
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SyntaxCircus.Credentials;

/// <summary>Secrets keyed by resource name and account.</summary>
public interface ICredentialStore
{
    Task<string?> GetAsync(string resource, string account, CancellationToken cancellationToken = default);
    Task SetAsync(string resource, string account, string secret, CancellationToken cancellationToken = default);
    Task DeleteAsync(string resource, string account, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string resource, string account, CancellationToken cancellationToken = default);
}

/// <summary>Handed to the factory; this stand-in's file store starts no processes.</summary>
public sealed class ProcessRunner
{
}

public static class CredentialStoreFactory
{
    /// <summary>
    /// Keeps the credentials in credentials.json under $XDG_DATA_HOME (else ~/.local/share, or
    /// the local application data folder) in a folder named after the application id.
    /// </summary>
    public static ICredentialStore Create(ProcessRunner processRunner, ILoggerFactory loggerFactory, bool storeRefreshToken, string applicationId)
    {
        var root = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrWhiteSpace(root))
            root = OperatingSystem.IsWindows()
                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        return new FileCredentialStore(Path.Combine(root, applicationId, "credentials.json"));
    }
}

/// <summary>
/// One JSON object of "resource/account" keys, rewritten whole on every change. Callers block on
/// these tasks (from the UI thread too), so no continuation waits for the caller's context.
/// </summary>
public sealed class FileCredentialStore(string path) : ICredentialStore
{
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<string?> GetAsync(string resource, string account, CancellationToken cancellationToken = default)
        => (await ReadAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(Key(resource, account));

    public async Task<bool> ExistsAsync(string resource, string account, CancellationToken cancellationToken = default)
        => (await ReadAsync(cancellationToken).ConfigureAwait(false)).ContainsKey(Key(resource, account));

    public Task SetAsync(string resource, string account, string secret, CancellationToken cancellationToken = default)
        => ChangeAsync(values => values[Key(resource, account)] = secret, cancellationToken);

    public Task DeleteAsync(string resource, string account, CancellationToken cancellationToken = default)
        => ChangeAsync(values => values.Remove(Key(resource, account)), cancellationToken);

    private static string Key(string resource, string account) => resource + "/" + account;

    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try { return await LoadAsync(ct).ConfigureAwait(false); }
        finally { _lock.Release(); }
    }

    private async Task ChangeAsync(Action<Dictionary<string, string>> change, CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var values = await LoadAsync(ct).ConfigureAwait(false);
            change(values);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(values), ct).ConfigureAwait(false);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, path, overwrite: true);
        }
        finally { _lock.Release(); }
    }

    private async Task<Dictionary<string, string>> LoadAsync(CancellationToken ct)
    {
        // An unreadable file throws rather than reading as empty, so no later write replaces it.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)) ?? new()
            : new();
    }
}
