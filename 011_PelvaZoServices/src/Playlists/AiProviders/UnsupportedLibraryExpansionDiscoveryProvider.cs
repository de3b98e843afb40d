/*
 * Serves any provider name that has no discovery support, answering every request with an
 * Unavailable result and no suggestions.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed class UnsupportedLibraryExpansionDiscoveryProvider : ILibraryExpansionDiscoveryProvider
{
    public string ProviderName { get; }

    public UnsupportedLibraryExpansionDiscoveryProvider(string providerName)
    {
        ProviderName = providerName;
    }

    /// <summary>
    /// The name 'none' gets a message saying no AI provider is configured; any other name is
    /// reported as unavailable for discovery.
    /// </summary>
    public Task<LibraryExpansionDiscoveryProviderResult> GenerateAsync(
        LibraryExpansionDiscoveryRequest request,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new LibraryExpansionDiscoveryProviderResult(
            ProviderName,
            LibraryExpansionDiscoveryProviderStatus.Unavailable,
            null,
            ProviderName == "none"
                ? "External discovery is unavailable because no AI provider is configured."
                : "The selected AI provider is unavailable for external discovery."));
}
