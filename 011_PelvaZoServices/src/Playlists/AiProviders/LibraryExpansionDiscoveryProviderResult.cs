/*
 * Immutable result from one library-expansion discovery provider: its name, status, optional
 * recommendations and message.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed record LibraryExpansionDiscoveryProviderResult(
    string ProviderName,
    LibraryExpansionDiscoveryProviderStatus Status,
    LibraryExpansionDiscoveryResponse? Recommendations = null,
    string? Message = null);
