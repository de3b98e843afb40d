/*
 * Immutable record pairing an occurrence key with a track, its position, and optional status.
 */
using PelvaZo.Domain.Enums;

namespace PelvaZo.Domain.Models
{
    public sealed record PlaybackNavigationEntry(
        string OccurrenceKey,
        PlaybackTrackDescriptor Track,
        int Position,
        QueueItemStatus? Status = null);
}
