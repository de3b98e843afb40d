/*
 * Declares an asynchronous, per-host store of pinned certificate fingerprints that can be read,
 * set or removed.
 */
namespace PelvaZo.Remote.Client; 

public interface IPinnedCertStore
{
    ValueTask<string?> TryGetAsync(string host, CancellationToken ct = default);
    ValueTask SetAsync(string host, string fingerprint, CancellationToken ct = default);
    ValueTask RemoveAsync(string host, CancellationToken ct = default);
}
