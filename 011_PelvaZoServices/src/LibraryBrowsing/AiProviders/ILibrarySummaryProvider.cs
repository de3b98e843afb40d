using PelvaZo.Domain.Enums;

namespace PelvaZo.Services.LibraryBrowsing.AiProviders;

/// <summary>
/// Provider boundary for library summaries.
/// </summary>
public interface ILibrarySummaryProvider
{
    /// <summary>Concrete provider name associated with the result.</summary>
    string ProviderName { get; }

    /// <summary>Generates prose directly from deterministic library evidence.</summary>
    Task<LibrarySummaryProviderResult> GenerateAsync(
        LibrarySummaryRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Result status vocabulary shared by every library-summary provider.
/// </summary>
public enum LibrarySummaryProviderStatus
{
    /// <summary>Prose was generated.</summary>
    Success = 0,

    /// <summary>For-sure facts were present but did not justify prose.</summary>
    NoSummary = 1,

    /// <summary>A required fact or capability was absent.</summary>
    Unavailable = 2,

    /// <summary>A legitimate call failed without confirmed quota exhaustion.</summary>
    Failed = 3
}
