/*
 * Holds one tag-normalization mapping from a raw value to a canonical value for a tag type; its
 * properties are init-only, so they raise no change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.UI.Avalonia.ViewModels;

public class TagNormalizationMappingItem : ObservableObject
{
    public int Id { get; init; }
    public string TagType { get; init; } = string.Empty;
    public string RawValue { get; init; } = string.Empty;
    public string CanonicalValue { get; init; } = string.Empty;
    public string Provenance { get; init; } = string.Empty;
    public bool IsBuiltIn { get; init; }
    public int ImpactedRowCount { get; init; }
}
