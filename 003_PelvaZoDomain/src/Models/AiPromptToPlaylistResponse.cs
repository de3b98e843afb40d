/*
 * Holds one prompt-to-playlist result as an immutable positional record: a suggested name and
 * interpretation, seed entries, mostly paired required/excluded lists of tags, and optional scalar
 * limits and weights.
 */
using System.Collections.Generic;

namespace PelvaZo.Domain.Models;

/// <summary>
/// Constructor arguments follow parameter order, and the nullable members can be absent, which is
/// distinct from false or zero.
/// </summary>
public sealed record AiPromptToPlaylistResponse(
    string SuggestedName,
    string Interpretation,
    IReadOnlyList<PromptToPlaylistSeed> Seeds,
    IReadOnlyList<string> RequiredGenres,
    IReadOnlyList<string> ExcludedGenres,
    IReadOnlyList<string> RequiredSubgenres,
    IReadOnlyList<string> ExcludedSubgenres,
    IReadOnlyList<string> RequiredMoods,
    IReadOnlyList<string> ExcludedMoods,
    IReadOnlyList<string> RequiredThemes,
    IReadOnlyList<string> ExcludedThemes,
    IReadOnlyList<string> RequiredInstruments,
    IReadOnlyList<string> ExcludedInstruments,
    IReadOnlyList<string> RequiredVocalTypes,
    IReadOnlyList<string> RequiredProductionStyles,
    string? RequiredLanguage,
    int? EraStartYear,
    int? EraEndYear,
    bool? RequireTopTracksOnly,
    bool? ExcludeLiveTracks,
    int? ResultLimit,
    int? MinSimilarityThreshold,
    PromptToPlaylistWeights? Weights);
