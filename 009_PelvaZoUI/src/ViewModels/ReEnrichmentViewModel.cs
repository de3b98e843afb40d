using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.ViewModels;

// Thin adapter for the view; all logic lives in the presentation base.
public sealed class ReEnrichmentViewModel : PelvaZo.Presentation.ViewModels.ReEnrichmentViewModel
{
    /// <summary>
    /// Every argument is passed to the base unchanged. This type only gives the view a class in the
    /// UI namespace.
    /// </summary>
    public ReEnrichmentViewModel(
        IReadOnlyList<int> trackIds,
        string scopeLabel,
        IMetadataEnrichmentService enrichmentService,
        IEnrichmentQueueService queueService,
        IDbContextFactory<PelvaZoDbContext> contextFactory)
        : base(trackIds, scopeLabel, enrichmentService, queueService, contextFactory)
    {
    }
}
