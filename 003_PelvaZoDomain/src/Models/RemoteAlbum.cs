namespace PelvaZo.Domain.Models;

/// <summary>
/// An album in a library shared by another server on the network; Id is what
/// GetAlbumTracksAsync takes.
/// </summary>
public sealed record RemoteAlbum(string Id, string Title, string? Artist);
