/*
 * Declares async storage for one unkeyed string token: get or create it, read it if present,
 * regenerate it, or clear it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PelvaZo.Remote.Server.Abstractions;

public interface ISecureTokenStore
{
    ValueTask<string> GetOrCreateAsync(CancellationToken ct = default);

    ValueTask<string?> TryGetAsync(CancellationToken ct = default);

    ValueTask<string> RegenerateAsync(CancellationToken ct = default);

    ValueTask ClearAsync(CancellationToken ct = default);
}
