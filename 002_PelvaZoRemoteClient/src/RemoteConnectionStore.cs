/*
 * Saves a pairing blob as an encoded string in the credential provider under a fixed resource name
 * and user name, and reads it back. Loading treats a blank or undecodable stored value as "not
 * paired". Updating the fingerprint loads, changes and saves the blob, and does nothing when no
 * pairing can be loaded.
 */
using System;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

/// <summary>
/// Stores the remote-connection pairing blob through the existing IApiCredentialProvider.
/// </summary>
public sealed class RemoteConnectionStore : IRemoteConnectionStore
{
    internal const string ResourceName = "PelvaZo.RemoteConnection";
    private const string UserName = "pairing";

    private readonly IApiCredentialProvider _credentials;

    public RemoteConnectionStore(IApiCredentialProvider credentials)
    {
        _credentials = credentials
            ?? throw new ArgumentNullException(nameof(credentials));
    }

    public PairingBlob? TryLoad()
    {
        var encoded = _credentials.GetCredential(ResourceName);
        // A missing or whitespace-only entry is reported as no pairing, without trying to decode
        // it.
        if (string.IsNullOrWhiteSpace(encoded))
            return null;

        try
        {
            return PairingBlob.Decode(encoded);
        }
        catch (FormatException)
        {
            // Corrupt local state should present as "not paired" rather than crashing the UI.
            return null;
        }
    }

    public void Save(PairingBlob blob)
    {
        if (blob is null)
            throw new ArgumentNullException(nameof(blob));

        var encoded = blob.Encode();
        _credentials.StoreCredential(ResourceName, UserName, encoded);
    }

    public void Clear() => _credentials.RemoveCredential(ResourceName);

    public void UpdateFingerprint(string newFingerprint)
    {
        if (string.IsNullOrWhiteSpace(newFingerprint))
            throw new ArgumentException("fingerprint required", nameof(newFingerprint));

        // TryLoad returns null for a corrupt entry as well, so a corrupt entry is left as it is
        // rather than overwritten.
        var existing = TryLoad();
        if (existing is null)
            return; // pairing was cleared; nothing to update

        // The with-expression keeps every other field of the loaded blob, so only the fingerprint
        // changes in what is saved.
        var updated = existing with { CertFingerprint = newFingerprint };
        Save(updated);
    }
}
