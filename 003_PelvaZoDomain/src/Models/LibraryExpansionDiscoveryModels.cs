/*
 * Immutable records for a discovery request on a named playlist, carrying seed type/value pairs,
 * sampled tracks, and the artists and albums already in the library.
 */
namespace PelvaZo.Domain.Models;

public sealed record LibraryExpansionDiscoveryRequest(
    string PlaylistName,
    IReadOnlyList<LibraryExpansionDiscoverySeed> Seeds,
    IReadOnlyList<LibraryExpansionDiscoveryTrackSample> SampleTracks,
    IReadOnlyList<string> KnownLibraryArtists,
    IReadOnlyList<string> KnownLibraryAlbums);

public sealed record LibraryExpansionDiscoverySeed(
    string SeedType,
    string Value);

public sealed record LibraryExpansionDiscoveryTrackSample(
    string Title,
    string Artist,
    string Album);
