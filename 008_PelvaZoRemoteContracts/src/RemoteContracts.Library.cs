/*
 * Immutable records describe a library filter: six categories pair a required and an excluded
 * string list, while vocal types and production styles have only a required list. Era and play
 * count each take a Min/Max pair, and rating takes a single minimum. Every parameter defaults to
 * null or false, so a caller sets only the fields it needs.
 */
using System.Collections.Generic;

namespace PelvaZo.Remote.Contracts
{
    /// <summary>
    /// Filtres sobre la biblioteca. Tots els camps són opcionals.
    /// </summary>
    public sealed record LibraryFilterDto(
        IReadOnlyList<string>? RequiredGenres = null,
        IReadOnlyList<string>? ExcludedGenres = null,
        IReadOnlyList<string>? RequiredSubgenres = null,
        IReadOnlyList<string>? ExcludedSubgenres = null,
        IReadOnlyList<string>? RequiredMoods = null,
        IReadOnlyList<string>? ExcludedMoods = null,
        IReadOnlyList<string>? RequiredThemes = null,
        IReadOnlyList<string>? ExcludedThemes = null,
        IReadOnlyList<string>? RequiredTags = null,
        IReadOnlyList<string>? ExcludedTags = null,
        IReadOnlyList<string>? RequiredInstruments = null,
        IReadOnlyList<string>? ExcludedInstruments = null,
        IReadOnlyList<string>? RequiredVocalTypes = null,
        IReadOnlyList<string>? RequiredProductionStyles = null,
        RangeValueDto? EraRange = null,
        int? MinRating = null,
        RangeValueDto? PlayCountRange = null,
        bool UnplayedOnly = false);

    /// <summary>
    /// Holds two int bounds and compares by value; nothing here checks that Min does not exceed
    /// Max.
    /// </summary>
    public sealed record RangeValueDto(int Min, int Max);
}
