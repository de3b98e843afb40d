namespace PelvaZo.Domain.Models;

/// <summary>
/// A tag name with how many tracks it's applied to — the shape of
/// <c>Playlist.TopTags</c> (the playlist's most-applied tags, with the same
/// weighted popularity <c>TagsViewModel</c>'s sidebar uses, not raw track counts).
/// </summary>
public record TagCount(string Name, int Count);
