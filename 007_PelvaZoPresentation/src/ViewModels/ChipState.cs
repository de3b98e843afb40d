/*
 * Three-way filter chip state with fixed values: neutral, required or excluded.
 */
namespace PelvaZo.Presentation.ViewModels;

public enum ChipState
{
    Neutral = 0,
    Required = 1,
    Excluded = 2
}
