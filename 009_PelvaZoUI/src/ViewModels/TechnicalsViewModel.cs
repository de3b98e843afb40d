/*
 * Passes its five constructor arguments unchanged to the Presentation TechnicalsViewModel base and
 * adds no behaviour of its own.
 */
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.UI.ViewModels;

public sealed class TechnicalsViewModel : Presentation.ViewModels.TechnicalsViewModel
{
    public TechnicalsViewModel(
        IEnrichmentDiagnosticsService diagnosticsService,
        string logFolderPath,
        IAiMetadataSuggestionQueueService aiMetaQueue,
        ISimilarityWarmupService warmupService,
        IEnrichmentQueueService enrichmentQueue)
        : base(diagnosticsService, logFolderPath, aiMetaQueue, warmupService, enrichmentQueue)
    {
    }
}
