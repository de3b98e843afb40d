namespace PelvaZo.Services.LibraryBrowsing.AiProviders;

/// <summary>
/// The library facts a summary is written from; SubjectType is "artist" or "album".
/// </summary>
public sealed record LibrarySummaryRequest(string SubjectType, string SubjectName, IReadOnlyList<string> Facts);

/// <summary>Summary is set only when the provider wrote prose.</summary>
public sealed record LibrarySummaryProviderResult(
    string ProviderName,
    LibrarySummaryProviderStatus Status,
    string? Summary = null,
    string? Message = null);
