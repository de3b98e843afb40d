/*
 * Immutable records that describe a playable track and wrap it in a request. The request carries
 * sequence and token identifiers, the chosen gain selection, and flags for replay gain and
 * normalization.
 */
namespace PelvaZo.Domain.Models;

public sealed record PlaybackTrackDescriptor(
    int TrackId,
    string FilePath,
    string FileFormat,
    ReplayGainTrack? GainMetadata,
    System.TimeSpan Duration,
    string? Title = null);

public sealed record PlaybackTrackRequest(
    System.Guid SequenceId,
    System.Guid Token,
    PlaybackTrackDescriptor Track,
    ReplayGainSelection Gain,
    bool ReplayGainEnabled,
    bool NormalizationRequested);
