namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Desktop → browser: the export/share payload for a playlist. <c>Format</c> is the export format token;
/// <c>Name</c> is the playlist's name; <c>Content</c> is the serialized text.
/// </summary>
public sealed record PlaylistTransferDto(string Format, string Name, string Content);
