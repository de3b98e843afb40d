/*
 * Pairs a numeric track display limit with the label shown for it.
 */
namespace PelvaZo.UI.Avalonia.ViewModels;

public record TrackDisplayLimitOption(int Value, string Label);
