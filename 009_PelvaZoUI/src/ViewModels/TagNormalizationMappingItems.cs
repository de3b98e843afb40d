/*
 * Init-only row models for tag normalization: one for a stored raw-to-canonical mapping with its
 * impact count, one for a proposed mapping with its basis, similarity score and occurrence counts.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// Properties are init-only, so this raises no change notifications after construction.
/// </summary>
public class TagNormalizationMappingItem : ObservableObject
{
    public int Id { get; init; }
    public string TagType { get; init; } = string.Empty;
    public string RawValue { get; init; } = string.Empty;
    public string CanonicalValue { get; init; } = string.Empty;
    public bool IsBuiltIn { get; init; }
    public string Provenance { get; init; } = string.Empty;
    public int ImpactedRowCount { get; init; }
}

public class TagNormalizationSuggestionItem : ObservableObject
{
    public string TagType { get; init; } = string.Empty;
    public string RawValue { get; init; } = string.Empty;
    public string CanonicalValue { get; init; } = string.Empty;
    public string Basis { get; init; } = string.Empty;
    /// <summary>
    /// Stored as given, with no range check here.
    /// </summary>
    public double SimilarityScore { get; init; }
    public int RawValueCount { get; init; }
    public int CanonicalValueCount { get; init; }
}
