namespace PelvaZo.Domain.Interfaces;

public sealed record EnricherAvailability(
    bool IsAvailable,
    string? Reason = null);

/// <summary>
/// A default instance leaves SourceName and Reason null despite their non-nullable types.
/// </summary>
public readonly record struct EnrichmentSourceCooldownEvent(
    string SourceName,
    TimeSpan Duration,
    string Reason);
