namespace PelvaZo.Domain.Models;

/// <summary>
/// A track in a library shared by another server on the network. StreamUrl plays it directly;
/// ContentType, when known, tells the player its format.
/// </summary>
public sealed record RemoteTrack(
    string Id,
    string Title,
    string? Artist,
    string? Album,
    string StreamUrl,
    string? ContentType);
