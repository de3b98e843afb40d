/*
 * Holds one named provider's prompt-to-playlist outcome, with a status plus an optional response
 * and message that default to null.
 */
namespace PelvaZo.Services.Playlists.AiProviders;

using PelvaZo.Domain.Models;

public sealed record PromptToPlaylistProviderResult(
    string ProviderName,
    PromptToPlaylistProviderStatus Status,
    AiPromptToPlaylistResponse? Response = null,
    string? Message = null);
