namespace PelvaZo.Domain.Models;

/// <summary>
/// What a playlist curation provider sees of one playlist: its name and texts, its seeds, a
/// sample of its tracks and the genres and moods that occur most among them.
/// </summary>
public sealed record AiPlaylistCurationRequest(
    string PlaylistName,
    string? Description,
    string? SourcePrompt,
    IReadOnlyList<LibraryExpansionDiscoverySeed> Seeds,
    IReadOnlyList<LibraryExpansionDiscoveryTrackSample> Tracks,
    IReadOnlyList<string> TopGenres,
    IReadOnlyList<string> TopMoods);
