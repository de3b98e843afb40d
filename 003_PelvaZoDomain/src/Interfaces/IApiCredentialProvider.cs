/*
 * Contract for storing, reading, checking and removing a credential per resource name; reading
 * returns a nullable string.
 */
namespace PelvaZo.Domain.Interfaces;

public interface IApiCredentialProvider
{
    string? GetCredential(string resourceName);
    void StoreCredential(string resourceName, string userName, string password);
    void RemoveCredential(string resourceName);
    bool HasCredential(string resourceName);
}
