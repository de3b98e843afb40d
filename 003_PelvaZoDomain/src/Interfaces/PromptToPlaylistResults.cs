/*
 * Immutable records carry prompt-to-playlist outcomes; only Status is required, and every other
 * member defaults to null.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public sealed record PromptToPlaylistResult(
    PromptToPlaylistStatus Status,
    int? PlaylistId = null,
    string? PlaylistName = null,
    string? Interpretation = null,
    string? Message = null,
    string? ProviderName = null);

/// <summary>
/// Carries the grounded AI response in place of a playlist id and name.
/// </summary>
public sealed record PromptToPlaylistInterpretation(
    PromptToPlaylistStatus Status,
    AiPromptToPlaylistResponse? GroundedResponse = null,
    string? Message = null,
    string? ProviderName = null);
