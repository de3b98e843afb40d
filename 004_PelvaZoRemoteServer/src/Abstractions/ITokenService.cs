using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Server.Abstractions;

namespace PelvaZo.Remote.Server.Abstractions;

/// <summary>
/// Token validation, minting, and storage-backed lifecycle.
/// </summary>
public interface ITokenService
{
    /// <summary>
    /// Both inputs are nullable; the result is null when the token does not validate.
    /// </summary>
    Task<RemoteToken?> ValidateAsync(string? rawToken, string? clientIp, CancellationToken ct);

    /// <summary>
    /// The raw secret exists only in the returned MintedToken and cannot be fetched again.
    /// </summary>
    Task<MintedToken> MintAsync(string deviceName, CancellationToken ct);

    /// <summary>
    /// Revoked tokens are hidden unless includeRevoked is true.
    /// </summary>
    Task<IReadOnlyList<RemoteToken>> ListAsync(bool includeRevoked, CancellationToken ct);

    /// <summary>
    /// Also aborts live Audio Hub/Session connections for this token via the
    /// registered abort delegate once the DB write succeeds.
    /// </summary>
    Task<bool> RevokeAsync(int tokenId, CancellationToken ct);
}

/// <summary>
/// Raw secret returned to the caller exactly once at mint, never stored.
/// Rendered as a bounded 32-character grouped code and normalized on entry;
/// the stored verifier hash is unchanged by the rendering.
/// </summary>
public readonly record struct MintedToken(int Id, string Name, string RawToken);
