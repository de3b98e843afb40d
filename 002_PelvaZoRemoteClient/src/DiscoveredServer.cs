/*
 * Immutable record of one announced server: its endpoint, API major version and expiry time.
 */
namespace PelvaZo.Remote.Client;

public sealed record DiscoveredServer(
    string InstanceId,
    string DisplayName,
    Uri Endpoint,
    int ApiMajor,
    DateTimeOffset LastSeenUtc,
    DateTimeOffset ExpiresAtUtc)
{
    public override string ToString() => $"{DisplayName} — {Endpoint}";
}
