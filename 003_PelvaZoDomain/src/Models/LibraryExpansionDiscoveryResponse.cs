/*
 * Immutable record holding a read-only list of discovery suggestions.
 */
namespace PelvaZo.Domain.Models;

public sealed record LibraryExpansionDiscoveryResponse(
    IReadOnlyList<LibraryExpansionDiscoverySuggestion> Recommendations);
