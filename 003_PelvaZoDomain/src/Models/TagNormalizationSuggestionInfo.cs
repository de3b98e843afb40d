namespace PelvaZo.Domain.Models;

/// <summary>
/// A proposed mapping from RawValue to CanonicalValue; Basis tells why they look alike, and the
/// counts are how many stored tag rows carry each value.
/// </summary>
public sealed record TagNormalizationSuggestionInfo(
    string TagType,
    string RawValue,
    string CanonicalValue,
    double SimilarityScore,
    int RawValueCount,
    int CanonicalValueCount,
    string Basis);
