/*
 * Read-only item holding a seed type, a display label and an optional seed value or track id, all
 * set once by the constructor.
 */
namespace PelvaZo.UI.Avalonia.ViewModels;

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
