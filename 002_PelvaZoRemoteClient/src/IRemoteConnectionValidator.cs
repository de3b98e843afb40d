using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

/// <summary>
/// Validates a stored remote connection against the server.
/// </summary>
public interface IRemoteConnectionValidator
{
    /// <summary>
    /// The outcome tells why a stored pairing failed, such as a pin mismatch or an unreachable
    /// server.
    /// </summary>
    Task<RemoteConnectionValidationResult> ValidateAsync(
        PairingBlob pairing,
        CancellationToken cancellationToken = default);
}
