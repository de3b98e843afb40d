/*
 * Holds one suggested raw-to-canonical tag pair with its similarity score, its basis and how often
 * each value occurs; its properties are init-only, so they never notify.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.UI.Avalonia.ViewModels;

public class TagNormalizationSuggestionItem : ObservableObject
{
    public string TagType { get; init; } = string.Empty;
    public string RawValue { get; init; } = string.Empty;
    public string CanonicalValue { get; init; } = string.Empty;
    public double SimilarityScore { get; init; }
    public string Basis { get; init; } = string.Empty;
    public int RawValueCount { get; init; }
    public int CanonicalValueCount { get; init; }
}
