namespace PelvaZo.Services.Playlists.AiProviders;

/// <summary>
/// Description and CurationHints are filled only when the provider returned guidance.
/// </summary>
public sealed record PlaylistCurationProviderResult(
    string ProviderName,
    PlaylistCurationProviderStatus Status,
    string? Description = null,
    IReadOnlyList<string>? CurationHints = null,
    string? Message = null);
