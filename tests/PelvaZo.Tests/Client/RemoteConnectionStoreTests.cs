/*
 * Checks RemoteConnectionStore over an in-memory credential provider. Updating the fingerprint
 * changes only that field of a saved pairing. An update after Clear does not bring a pairing back,
 * and a stored value that is not a pairing loads as null.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.Client;

/// <summary>
/// Credential provider backed by a dictionary keyed by resource name; the user name is dropped and
/// only the password is kept.
/// </summary>
internal sealed class MemoryCredentials : IApiCredentialProvider
{
    public Dictionary<string, string> Values { get; } = new();
    public string? GetCredential(string resourceName) => Values.GetValueOrDefault(resourceName);
    public void StoreCredential(string resourceName, string userName, string password) => Values[resourceName] = password;
    public void RemoveCredential(string resourceName) => Values.Remove(resourceName);
    public bool HasCredential(string resourceName) => Values.ContainsKey(resourceName);
}

public class RemoteConnectionStoreTests
{
    /// <summary>
    /// Two distinct fingerprints, each made of 32 colon-separated hex byte pairs.
    /// </summary>
    private static readonly string OldPin = string.Join(":", Enumerable.Repeat("AA", 32));
    private static readonly string NewPin = string.Join(":", Enumerable.Repeat("BB", 32));

    [Fact]
    public void A_rotated_fingerprint_replaces_only_the_pin_and_a_corrupt_or_cleared_pairing_reads_as_unpaired()
    {
        var credentials = new MemoryCredentials();
        var store = new RemoteConnectionStore(credentials);
        var pairing = new PairingBlob(1, "https://nas:5734", "nas", "laptop", "secret", OldPin);

        store.Save(pairing);
        store.UpdateFingerprint(NewPin);
        // The record's value equality checks every field at once: only the fingerprint may differ
        // from what was saved.
        Assert.Equal(pairing with { CertFingerprint = NewPin }, store.TryLoad());

        store.Clear();
        // With nothing saved, the update must not create a pairing, so TryLoad still returns null.
        store.UpdateFingerprint(OldPin);
        Assert.Null(store.TryLoad());

        // Writing straight to the store's resource name plants text that does not decode as a
        // pairing.
        credentials.Values[RemoteConnectionStore.ResourceName] = "not-a-pairing";
        Assert.Null(store.TryLoad());
    }
}
