using System.Threading;
using System.Threading.Tasks;

namespace PelvaZo.Remote.Server.Abstractions;

/// <summary>
/// Stores and retrieves the password that protects an imported server
/// certificate, so the operator is not re-prompted for the PFX password
/// on every launch. The password is a secret and must not be
/// persisted in the plain settings store.
/// </summary>
public interface ICertificatePasswordStore
{
    /// <summary>
    /// The platform may present an interactive authentication dialog while
    /// reading protected storage, so implementations are async and the
    /// runtime composition root owns the call.
    /// </summary>
    ValueTask<string> TryGetAsync(string refKey, CancellationToken ct = default);

    /// <summary>
    /// Stores the certificate password under refKey, the same key TryGetAsync reads back.
    /// </summary>
    ValueTask SetAsync(string refKey, string password, CancellationToken ct = default);

    /// <summary>
    /// Deletes the password held under refKey, so the next read of that key no longer returns it.
    /// </summary>
    ValueTask RemoveAsync(string refKey, CancellationToken ct = default);
}
