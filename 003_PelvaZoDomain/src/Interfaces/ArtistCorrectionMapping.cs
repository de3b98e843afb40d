/*
 * Maps a raw artist name to its canonical form, with the number of tracks affected.
 */
namespace PelvaZo.Domain.Interfaces;

public record ArtistCorrectionMapping(
    int Id,
    string RawName,
    string CanonicalName,
    int AffectedTrackCount);
