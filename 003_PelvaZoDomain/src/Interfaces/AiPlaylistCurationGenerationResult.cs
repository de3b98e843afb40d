namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Result of an AI playlist curation attempt.
/// </summary>
public sealed record AiPlaylistCurationGenerationResult(
    AiPlaylistCurationStatus Status,
    string? Message = null,
    string? ProviderName = null);
