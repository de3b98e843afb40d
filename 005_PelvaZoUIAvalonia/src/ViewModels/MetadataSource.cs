namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>A metadata source as the settings list it: its name, what it offers, and whether it is on.</summary>
public sealed class MetadataSource
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public bool IsEnabled { get; set; }
}
