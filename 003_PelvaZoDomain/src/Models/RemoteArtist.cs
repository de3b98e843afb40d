namespace PelvaZo.Domain.Models;

/// <summary>
/// An artist in a library shared by another server on the network.
/// </summary>
public sealed record RemoteArtist(string Id, string Name);
