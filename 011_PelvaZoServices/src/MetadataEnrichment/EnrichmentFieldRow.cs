using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// One metadata property of an enrichment candidate, as shown in the preview: the current
/// value, the proposed value, and whether it warrants review.
/// </summary>
/// <param name="IsSelectedByDefault">
/// Whether this property is pre-selected for the apply step.
/// </param>
public sealed record EnrichmentFieldRow(
    EnrichmentField Field,
    string? Name,
    string? CurrentValue,
    string? ProposedValue,
    bool HasChange,
    bool IsSelectedByDefault,
    string? Note = null)
{
    /// <summary>
    /// Starts out equal to <see cref="HasChange"/>.
    /// </summary>
    public bool WarrantsReview { get; init; } = HasChange;
}
