using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Remote.Client;

/// <summary>
/// Keeps each host's pinned certificate fingerprint through the existing IApiCredentialProvider,
/// beside the stored pairing.
/// </summary>
public sealed class CredentialProviderPinnedCertStore : IPinnedCertStore
{
    private const string ResourcePrefix = "PelvaZo.RemotePinnedCert:";

    private readonly IApiCredentialProvider _credentials;

    public CredentialProviderPinnedCertStore(IApiCredentialProvider credentials)
    {
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
    }

    public ValueTask<string?> TryGetAsync(string host, CancellationToken ct = default)
    {
        var fingerprint = _credentials.GetCredential(Resource(host));
        return ValueTask.FromResult(string.IsNullOrWhiteSpace(fingerprint) ? null : fingerprint);
    }

    public ValueTask SetAsync(string host, string fingerprint, CancellationToken ct = default)
    {
        _credentials.StoreCredential(Resource(host), host, fingerprint);
        return ValueTask.CompletedTask;
    }

    public ValueTask RemoveAsync(string host, CancellationToken ct = default)
    {
        _credentials.RemoveCredential(Resource(host));
        return ValueTask.CompletedTask;
    }

    /// <summary>Host names compare without case, so "NAS:5734" and "nas:5734" share one pin.</summary>
    private static string Resource(string host) => ResourcePrefix + host.Trim().ToLowerInvariant();
}
