/*
 * Describes one proposed field change awaiting approval. Everything is fixed at creation except
 * the approval choice, which the view can toggle.
 */
using PelvaZo.Domain.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.Presentation.ViewModels;

public partial class FieldApprovalItem : ObservableObject
{
    public EnrichmentField Field { get; init; }
    public string FieldName { get; init; } = string.Empty;
    public string CurrentValue { get; init; } = string.Empty;
    public string ProposedValue { get; init; } = string.Empty;
    public string RecommendationLabel { get; init; } = string.Empty;
    public string RecommendationReason { get; init; } = string.Empty;
    
    /// <summary>
    /// Approval starts on, so each item counts as accepted until cleared; the generated IsApproved
    /// property raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool isApproved = true;
    
    public bool RequiresCarefulReview { get; init; }
    public bool PreferOtherSource { get; init; }
    public bool HasChange { get; init; }
}
