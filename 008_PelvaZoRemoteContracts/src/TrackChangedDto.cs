/*
 * Signals a track change by giving only the new track's integer id.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record TrackChangedDto(int TrackId);
