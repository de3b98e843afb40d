namespace PelvaZo.Domain.Models;

/// <summary>
/// A saved tag mapping as the settings screen lists it; ImpactedRowCount is the number of stored
/// tag rows that still carry RawValue.
/// </summary>
public sealed record TagNormalizationMappingInfo(
    int Id,
    string TagType,
    string RawValue,
    string CanonicalValue,
    string Provenance,
    bool IsBuiltIn,
    int ImpactedRowCount);
