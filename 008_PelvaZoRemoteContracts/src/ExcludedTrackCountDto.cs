namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Desktop → browser: the number of tracks excluded from future playlist generation.
/// </summary>
public sealed record ExcludedTrackCountDto(int Count);
