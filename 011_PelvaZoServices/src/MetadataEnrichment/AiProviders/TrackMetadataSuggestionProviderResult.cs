/*
 * Carries one named provider's outcome for a track metadata suggestion: its status, optional
 * suggestion, message, rate and token limit flags, and tokens used.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment.AiProviders;

/// <summary>
/// Every member after Status is optional and defaults to null or false, so callers set only what
/// applies.
/// </summary>
public sealed record TrackMetadataSuggestionProviderResult(
    string ProviderName,
    TrackMetadataSuggestionProviderStatus Status,
    AiMetadataSuggestionResponse? Suggestion = null,
    string? Message = null,
    bool IsRateLimited = false,
    bool IsTokenLimitExhausted = false,
    int? TokensUsed = null);
