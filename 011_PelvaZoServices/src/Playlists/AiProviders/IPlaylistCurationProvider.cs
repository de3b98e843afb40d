using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists.AiProviders;

/// <summary>
/// Provider boundary for model-generated playlist naming guidance.
/// </summary>
public interface IPlaylistCurationProvider
{
    /// <summary>Gets the concrete provider name associated with the result.</summary>
    string ProviderName { get; }

    /// <summary>Generates structured playlist curation guidance.</summary>
    Task<PlaylistCurationProviderResult> GenerateAsync(
        AiPlaylistCurationRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Result status vocabulary shared by playlist curation providers.
/// </summary>
public enum PlaylistCurationProviderStatus
{
    /// <summary>The provider returned usable structured guidance.</summary>
    Success = 0,

    /// <summary>The provider intentionally declined to suggest anything.</summary>
    NoSuggestion = 1,

    /// <summary>The provider was unavailable or disabled.</summary>
    Unavailable = 2,

    /// <summary>The provider was eligible, attempted execution, and failed.</summary>
    Failed = 3
}
