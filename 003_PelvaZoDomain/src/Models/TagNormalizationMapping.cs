namespace PelvaZo.Domain.Models;

/// <summary>
/// Maps a raw tag value to its canonical value for one tag type.
/// </summary>
public class TagNormalizationMapping
{
    public int Id { get; set; }
    public string CanonicalValue { get; set; } = string.Empty;
    public string CanonicalValueNormalized { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string Provenance { get; set; } = string.Empty;
    public string RawValue { get; set; } = string.Empty;
    public string RawValueNormalized { get; set; } = string.Empty;
    public string TagType { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
