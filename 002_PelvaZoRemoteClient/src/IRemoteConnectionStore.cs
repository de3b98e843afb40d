/*
 * Declares synchronous storage for one saved pairing and lets its fingerprint be replaced.
 */
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

public interface IRemoteConnectionStore
{
    PairingBlob? TryLoad();
    void Save(PairingBlob blob);
    void Clear();
    void UpdateFingerprint(string newFingerprint);
}
