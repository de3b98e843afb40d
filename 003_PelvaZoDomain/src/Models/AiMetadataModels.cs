/*
 * Carries track data into AI metadata suggestion and reports the progress of background AI work.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// Each Suggest flag picks a category to suggest; the vocal and production flags default to false.
/// </summary>
public record AiMetadataSuggestionRequest(
    int TrackId,
    string Title,
    string Artist,
    string? Album,
    int? Year,
    IReadOnlyList<string> Genres,
    IReadOnlyList<string> Subgenres,
    IReadOnlyList<string> ExistingMoods,
    IReadOnlyList<string> ExistingThemes,
    IReadOnlyList<string> ExistingInstruments,
    bool SuggestMoods,
    bool SuggestThemes,
    bool SuggestInstruments,
    // Existing vocal characteristics
    string? ExistingVocalGender = null,
    string? ExistingVocalStyle = null,
    int? ExistingVocalProminence = null,
    // Existing production info
    string? ExistingProductionStyle = null,
    int? ExistingProductionQuality = null,
    bool SuggestVocalCharacteristics = false,
    bool SuggestProductionStyle = false);

public readonly record struct AiBackgroundTaskProgress(
    string Stage,
    int CompletedUnits,
    int TotalUnits,
    string Message)
{
    /// <summary>
    /// A zero total gives 0, avoiding division by zero; halves round to even, so 1 of 8 gives 12.
    /// </summary>
    public int PercentComplete => TotalUnits > 0
        ? (int)Math.Round((double)CompletedUnits / TotalUnits * 100)
        : 0;
}
