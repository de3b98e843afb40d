/*
 * Answers every prompt-to-playlist request with an Unavailable result at once, without reading the
 * request. The reason tells apart the provider name "none", meaning no AI provider is configured,
 * from a named provider that lacks this feature.
 */
using System.Threading;
using System.Threading.Tasks;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed class UnsupportedPromptToPlaylistProvider : IPromptToPlaylistProvider
{
	public string ProviderName { get; }

	public UnsupportedPromptToPlaylistProvider(string providerName)
	{
		ProviderName = providerName;
	}

	public Task<PromptToPlaylistProviderResult> InterpretAsync(AiPromptToPlaylistRequest request, CancellationToken cancellationToken = default)
	{
		var reason = ProviderName == "none"
			? "AI-assisted prompt-to-playlist is disabled because no AI provider is configured."
			: $"The AI provider '{ProviderName}' does not support prompt-to-playlist.";
		return Task.FromResult(new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Unavailable, null, reason));
	}
}
