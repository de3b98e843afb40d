using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Server.Abstractions;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// <see cref="ISecureTokenStore"/> backed by the credential abstraction
/// (<see cref="IApiCredentialProvider"/>).
/// </summary>
public sealed class CredentialStoreTokenStore : ISecureTokenStore
{
    /// <summary>Resource name the bearer token is stored under in the credential store.</summary>
    internal const string ResourceName = "PelvaZo.RemoteServer.BearerToken";

    /// <summary>Username associated with the bearer token credential record.</summary>
    private const string UserName = "remote";

    private readonly IApiCredentialProvider _credentials;

    /// <summary>Creates a new instance.</summary>
    public CredentialStoreTokenStore(IApiCredentialProvider credentials)
    {
        _credentials = credentials;
    }

    /// <inheritdoc />
    public ValueTask<string?> GetOrCreateAsync(CancellationToken ct = default)
    {
        var existing = _credentials.GetCredential(ResourceName);
        // A whitespace-only stored value counts as absent and gets replaced.
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return ValueTask.FromResult<string?>(existing);
        }

        // The read and the store are separate calls. Concurrent first calls may each store a
        // token, and the last store is kept.
        var fresh = GenerateToken();
        _credentials.StoreCredential(ResourceName, UserName, fresh);
        return ValueTask.FromResult<string?>(fresh);
    }

    /// <inheritdoc />
    public ValueTask<string?> TryGetAsync(CancellationToken ct = default)
    {
        var existing = _credentials.GetCredential(ResourceName);
        return ValueTask.FromResult<string?>(string.IsNullOrWhiteSpace(existing) ? null : existing);
    }

    /// <inheritdoc />
    public ValueTask<string?> RegenerateAsync(CancellationToken ct = default)
    {
        // Overwrites the stored token unconditionally, so the previous one is no longer returned
        // by TryGetAsync or GetOrCreateAsync.
        var fresh = GenerateToken();
        _credentials.StoreCredential(ResourceName, UserName, fresh);
        return ValueTask.FromResult<string?>(fresh);
    }

    /// <inheritdoc />
    public ValueTask ClearAsync(CancellationToken ct = default)
    {
        // After clearing, TryGetAsync returns null and GetOrCreateAsync mints a new token.
        _credentials.RemoveCredential(ResourceName);
        return ValueTask.CompletedTask;
    }

    private static string GenerateToken()
    {
        // 32 random bytes → ~43 char URL-safe base64 (no padding).
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // 32 bytes give 43 URL-safe characters once the '=' is trimmed.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
