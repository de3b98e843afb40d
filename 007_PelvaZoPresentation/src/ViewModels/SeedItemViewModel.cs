/*
 * Immutable seed description holding a type string and a display label; SeedValue and TrackId stay
 * null unless passed.
 */
namespace PelvaZo.Presentation.ViewModels;

public class SeedItemViewModel
{
    public string SeedType { get; }
    public string DisplayLabel { get; }
    public string? SeedValue { get; }
    public int? TrackId { get; }

    public SeedItemViewModel(string seedType, string displayLabel, string? seedValue = null, int? trackId = null)
    {
        SeedType = seedType;
        DisplayLabel = displayLabel;
        SeedValue = seedValue;
        TrackId = trackId;
    }
}
