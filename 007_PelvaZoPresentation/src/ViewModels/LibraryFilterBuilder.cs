/*
 * Turns the filter chips and scalar settings of the library view into one LibraryFilter. Each chip
 * collection is split into required and excluded value lists by two helpers. Vocal types and
 * production styles feed only required lists, so their excluded chips are dropped. The era range
 * exists only while its toggle is on.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

public static class LibraryFilterBuilder
{
    /// <summary>
    /// Each chip collection is read twice, once per helper, and each call returns a new list.
    /// </summary>
    public static LibraryFilter Build(
        IReadOnlyCollection<FilterChipViewModel> genres,
        IReadOnlyCollection<FilterChipViewModel> subgenres,
        IReadOnlyCollection<FilterChipViewModel> moods,
        IReadOnlyCollection<FilterChipViewModel> themes,
        IReadOnlyCollection<FilterChipViewModel> instruments,
        IReadOnlyCollection<FilterChipViewModel> vocalTypes,
        IReadOnlyCollection<FilterChipViewModel> productionStyles,
        bool eraFilterEnabled,
        int eraMin,
        int eraMax,
        int? minRating,
        bool unplayedOnly
    )
    {
        // When eraFilterEnabled is false, EraRange is null and eraMin and eraMax are ignored;
        // otherwise both bounds are passed on unchanged.
        return new LibraryFilter
        {
            RequiredGenres = Required(genres),
            ExcludedGenres = Excluded(genres),
            RequiredSubgenres = Required(subgenres),
            ExcludedSubgenres = Excluded(subgenres),
            RequiredMoods = Required(moods),
            ExcludedMoods = Excluded(moods),
            RequiredThemes = Required(themes),
            ExcludedThemes = Excluded(themes),
            RequiredInstruments = Required(instruments),
            ExcludedInstruments = Excluded(instruments),
            RequiredVocalTypes = Required(vocalTypes),
            RequiredProductionStyles = Required(productionStyles),
            EraRange = eraFilterEnabled ? new RangeValue(eraMin, eraMax) : null,
            MinRating = minRating,
            UnplayedOnly = unplayedOnly
        };
    }

    /// <summary>
    /// For chips Rock (required), Jazz (excluded) and Pop (neither), this returns ["Rock"], keeping
    /// input order; Pop goes to neither list.
    /// </summary>
    private static List<string> Required(IEnumerable<FilterChipViewModel> chips)
        => chips.Where(chip => chip.IsRequired).Select(chip => chip.Value).ToList();

    /// <summary>
    /// A chip with both flags set lands in both the required and the excluded list.
    /// </summary>
    private static List<string> Excluded(IEnumerable<FilterChipViewModel> chips)
        => chips.Where(chip => chip.IsExcluded).Select(chip => chip.Value).ToList();
}
