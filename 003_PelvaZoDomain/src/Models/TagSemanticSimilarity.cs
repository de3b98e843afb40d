namespace PelvaZo.Domain.Models;

/// <summary>
/// Persists semantic similarity scores between two tags, sourced from external
/// knowledge graphs (e.g. Wikidata). Canonical ordering: (Tag1, Tag2) such that
/// String.CompareOrdinal(Tag1, Tag2) is less than or equal to zero, preventing
/// duplicate rows for the same pair.
/// </summary>
public class TagSemanticSimilarity
{
    /// <summary>Gets or sets the unique identifier.</summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the first tag in the canonical pair.
    /// Ordinal-less-or-equal than <see cref="Tag2"/>.
    /// </summary>
    public string Tag1 { get; set; } = string.Empty;

    /// <summary>Gets or sets the second tag in the canonical pair.</summary>
    public string Tag2 { get; set; } = string.Empty;

    /// <summary>Gets or sets the tag type shared by both tags (e.g. "Genre", "Subgenre").</summary>
    public string TagType { get; set; } = string.Empty;

    /// <summary>Gets or sets the semantic similarity score (0.0 – 1.0).</summary>
    public double SimilarityScore { get; set; }

    /// <summary>
    /// Gets or sets the name of the enrichment provider that computed this score
    /// (e.g. "Wikidata", "Manual").
    /// </summary>
    public string Provider { get; set; } = string.Empty;

    /// <summary>Gets or sets the timestamp at which the score was computed.</summary>
    public DateTime ComputedAt { get; set; }
}
