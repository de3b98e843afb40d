/*
 * Holds the tracks matched for one track id, with a confidence and an optional reason.
 */
using PelvaZo.Domain.Enums;

namespace PelvaZo.Domain.Models;

public sealed class DuplicateCheckResult
{
    public int TrackId { get; init; }
    public IReadOnlyList<Track> Matches { get; init; } = [];
    public DuplicateConfidence Confidence { get; init; }
    public string? Reason { get; init; }
}
