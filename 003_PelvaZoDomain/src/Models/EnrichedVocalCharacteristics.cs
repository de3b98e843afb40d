namespace PelvaZo.Domain.Models;

/// <summary>
/// Vocal analysis of a track by the enrichment service; each field is null when not found.
/// </summary>
/// <param name="VocalGender">Gender of the lead vocal</param>
/// <param name="VocalStyle">Style of the vocal delivery</param>
/// <param name="VocalProminence">How prominent vocals are in the mix from 1-10</param>
public record EnrichedVocalCharacteristics(
    string? VocalGender,
    string? VocalStyle,
    int? VocalProminence);
