namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// An enabled metadata source as the re-enrichment dialog lists it.
/// </summary>
public sealed record SourceDisplayItem(string SourceName, string DisplayName);
