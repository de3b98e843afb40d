/*
 * Immutable playback records: a snapshot of track facts built from a descriptor, a Guid-based
 * handle for one queued occurrence, and an observation that combines these with position, state
 * and timestamp.
 */
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.Services;

/// <summary>Immutable track facts.</summary>
public sealed record PlaybackTrackSnapshot(
    int TrackId,
    string Title,
    string Artist,
    string Album,
    string? AlbumArtist,
    int? TrackNumber,
    TimeSpan Duration)
{
    /// <summary>
    /// Returns null when the descriptor has no title. A missing artist or album falls back to
    /// placeholder text, while album artist and track number stay null.
    /// </summary>
    public static PlaybackTrackSnapshot? FromDescriptor(PlaybackTrackDescriptor track)
    {
        if (track.Title is not { } title)
            return null;
        return new PlaybackTrackSnapshot(
            track.TrackId,
            title,
            track.GainMetadata.Artist ?? "Unknown Artist",
            track.GainMetadata.Album ?? "Unknown Album",
            track.GainMetadata.AlbumArtist,
            track.GainMetadata.TrackNumber,
            track.Duration);
    }
}

/// <summary>Identity of one queued track occurrence.</summary>
public readonly record struct PlaybackOccurrenceHandle(Guid Id);

/// <summary>Observable playback transition.</summary>
public sealed record PlaybackObservation(
    PlaybackObservationKind Kind,
    PlaybackOccurrenceHandle Handle,
    PlaybackTrackSnapshot? Track,
    DateTimeOffset? StartedUtc,
    string? BackendId,
    Guid? SequenceId,
    Guid? Token,
    TimeSpan Position,
    TimeSpan Duration,
    AudioPlayerState State,
    long Timestamp);
