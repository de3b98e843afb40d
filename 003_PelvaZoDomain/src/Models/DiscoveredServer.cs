/*
 * Immutable record of a server found on the network; members marked required must be set at
 * construction, and DiscoveredAt defaults to the UTC time of creation.
 */
namespace PelvaZo.Domain.Models;

public sealed class DiscoveredServer
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required NetworkProtocol Protocol { get; init; }
    public string? ServiceType { get; init; }
    public string? ServerVersion { get; init; }
    public DateTimeOffset DiscoveredAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The scheme is always http, whatever Protocol holds.
    /// </summary>
    public string BaseUrl => $"http://{Host}:{Port}";

    public override string ToString() => $"{Name} ({Protocol}, {Host}:{Port})";
}
