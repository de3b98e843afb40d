namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Result of an AI library summary generation attempt.
/// </summary>
public sealed record AiLibrarySummaryResult(
    AiLibrarySummaryStatus Status,
    string? Summary = null,
    string? Message = null,
    string? ProviderName = null,
    DateTime? GeneratedAt = null,
    DateTime? UpdatedAt = null,
    bool WasCached = false);
