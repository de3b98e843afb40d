using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists.AiProviders;

/// <summary>
/// Display-only discovery across recognized external models and the user's own library evidence.
/// </summary>
public interface ILibraryExpansionDiscoveryProvider
{
    /// <summary>Concrete provider name associated with the result.</summary>
    string ProviderName { get; }

    /// <summary>Generates recommendations without creating playlist membership.</summary>
    Task<LibraryExpansionDiscoveryProviderResult> GenerateAsync(
        LibraryExpansionDiscoveryRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Provider outcome vocabulary for Expand Library discovery.
/// </summary>
public enum LibraryExpansionDiscoveryProviderStatus
{
    /// <summary>Structured recommendations were generated.</summary>
    Success = 0,

    /// <summary>Provider completed but returned no usable recommendations.</summary>
    NoRecommendations = 1,

    /// <summary>The selected provider or its required capability is unavailable.</summary>
    Unavailable = 2,

    /// <summary>The provider was eligible, attempted execution, and failed.</summary>
    Failed = 3
}
