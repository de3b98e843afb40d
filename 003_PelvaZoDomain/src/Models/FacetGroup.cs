namespace PelvaZo.Domain.Models;

/// <summary>
/// The values of one facet dimension, e.g. "Genre", "Mood" or "Decade", for the faceted sidebar.
/// </summary>
public record FacetGroup(string Dimension, IReadOnlyList<FacetValue> Values);
