using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists.AiProviders;

/// <summary>
/// Provider boundary for generation-time prompt interpretation handoff.
/// </summary>
public interface IPromptToPlaylistProvider
{
    /// <summary>Concrete provider name associated with the interpretation.</summary>
    string ProviderName { get; }

    /// <summary>Requests a structured interpretation from one explicitly selected provider.</summary>
    Task<PromptToPlaylistProviderResult> InterpretAsync(
        AiPromptToPlaylistRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Result vocabulary for provider-backed prompt interpretation.
/// </summary>
public enum PromptToPlaylistProviderStatus
{
    /// <summary>The provider returned a structured interpretation.</summary>
    Success = 0,

    /// <summary>The provider completed but could not produce a strict match.</summary>
    NoInterpretation = 1,

    /// <summary>A required provider capability is not available.</summary>
    Unavailable = 2,

    /// <summary>Provider execution failed after the preview request was allowed.</summary>
    Failed = 3
}
