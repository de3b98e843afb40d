/*
 * Sets each chip's state from the required and excluded value sets; values in neither set become
 * Neutral.
 */
namespace PelvaZo.Presentation.ViewModels;

public static class FilterChipStateApplier
{
    public static void Apply(
        IEnumerable<FilterChipViewModel> chips,
        IReadOnlyCollection<string> required,
        IReadOnlyCollection<string> excluded)
    {
        foreach (FilterChipViewModel chip in chips)
        {
            // Required is checked first, so a value in both sets ends up Required.
            chip.State = required.Contains(chip.Value) ? ChipState.Required
                : excluded.Contains(chip.Value) ? ChipState.Excluded
                : ChipState.Neutral;
        }
    }
}
