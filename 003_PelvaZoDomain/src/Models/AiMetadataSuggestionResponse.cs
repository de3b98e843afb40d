namespace PelvaZo.Domain.Models;

/// <summary>
/// What an AI provider suggests for one track; a dimension it was not asked for, or had nothing
/// for, stays empty or null.
/// </summary>
public sealed record AiMetadataSuggestionResponse(
    IReadOnlyList<EnrichedMood> Moods,
    IReadOnlyList<EnrichedTheme> Themes,
    IReadOnlyList<EnrichedInstrument> Instruments,
    EnrichedVocalCharacteristics? VocalCharacteristics = null,
    EnrichedProductionStyle? ProductionStyle = null);
