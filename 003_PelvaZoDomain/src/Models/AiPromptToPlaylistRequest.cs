/*
 * Immutable records that pair a free-text prompt with a vocabulary of genres, moods, artists and
 * other terms, plus a result cap that defaults to 200.
 */
using System.Collections.Generic;

namespace PelvaZo.Domain.Models;

public sealed record AiPromptToPlaylistRequest(
    string Prompt,
    PromptToPlaylistVocabulary Vocabulary,
    int MaxResultLimit = 200);

/// <summary>
/// Both year bounds are nullable, so either one can be absent.
/// </summary>
public sealed record PromptToPlaylistVocabulary(
    IReadOnlyList<string> Genres,
    IReadOnlyList<string> Subgenres,
    IReadOnlyList<string> Moods,
    IReadOnlyList<string> Themes,
    IReadOnlyList<string> Instruments,
    IReadOnlyList<string> VocalTypes,
    IReadOnlyList<string> ProductionStyles,
    IReadOnlyList<string> Languages,
    IReadOnlyList<string> TopArtists,
    int? EarliestYear,
    int? LatestYear);
