using System.Text.Json.Serialization;

namespace PelvaZo.Remote.Contracts;

/// <summary>
/// The calling client's address and the API major version.
/// </summary>
public sealed record MeDto(string ClientAddress, int ApiMajorVersion);
