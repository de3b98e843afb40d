namespace PelvaZo.Domain.Models;

/// <summary>
/// A named library filter saved by the user; the filter is stored as JSON.
/// </summary>
public class FilterPreset
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string FilterJson { get; set; } = "{}";
    public bool IsDefault { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }

    /// <summary>Not mapped: the filter travels as FilterJson.</summary>
    public LibraryFilter Filter { get; set; } = new();
}
