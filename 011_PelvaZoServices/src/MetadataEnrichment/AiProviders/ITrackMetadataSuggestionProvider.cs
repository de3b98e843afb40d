using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment.AiProviders;

/// <summary>
/// Provider boundary for AI metadata suggestions.
/// </summary>
public interface ITrackMetadataSuggestionProvider
{
    /// <summary>Gets the provider name.</summary>
    string ProviderName { get; }

    /// <summary>Generates AI metadata suggestions.</summary>
    Task<TrackMetadataSuggestionProviderResult> GenerateAsync(
        AiMetadataSuggestionRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Status returned by an AI metadata suggestion provider.
/// </summary>
public enum TrackMetadataSuggestionProviderStatus
{
    /// <summary>The provider returned usable AI suggestions.</summary>
    Success = 0,

    /// <summary>The provider found no usable AI suggestions.</summary>
    NoSuggestion = 1,

    /// <summary>The provider was unavailable.</summary>
    Unavailable = 2,

    /// <summary>The provider attempted execution and failed.</summary>
    Failed = 3,

    /// <summary>The provider lacks a setting it needs, such as its model.</summary>
    NotConfigured = 4,

    /// <summary>The provider answered, but not with a usable suggestion.</summary>
    Invalid = 5
}
