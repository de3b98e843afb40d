/*
 * Exposes artist lookups, edits, discography imports, image search and tag suggestions to the UI
 * by forwarding each call, with its arguments and cancellation token, to an injected artist
 * provider. Image search is the one exception. When the provider returns image bytes, they are
 * registered with RemoteImageBridge under the result's remote URL on the app dispatcher, and the
 * caller receives a copy without the bytes. Every other method returns the provider's task
 * unawaited, so its exceptions and cancellation reach the caller directly.
 */
using Avalonia.Threading;
using PelvaZo.Domain.Abstractions;
using PelvaZo.Domain.Entities;
using PelvaZo.Presentation.Models;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.Services;

public sealed class ArtistViewService : IArtistViewService
{
	/// <summary>
	/// Source of every artist operation; each method here except FindArtistImage returns this
	/// provider's task unchanged.
	/// </summary>
	private readonly IArtistViewProvider artistProvider;
	/// <summary>
	/// Used only by FindArtistImage, so that image registration runs through the app's dispatcher.
	/// </summary>
	private readonly IAppDispatcher dispatcher;

	public ArtistViewService(IArtistViewProvider artistProvider, IAppDispatcher dispatcher)
	{
		this.artistProvider = artistProvider;
		this.dispatcher = dispatcher;
	}

	public Task<ArtistView?> GetArtistView(Guid artistId, CancellationToken cancellationToken = default)
	{
		return artistProvider.GetArtistView(artistId, cancellationToken);
	}

	public Task<ArtistView?> GetArtistView(string canonicalName, CancellationToken cancellationToken = default)
	{
		return artistProvider.GetArtistView(canonicalName, cancellationToken);
	}

	public Task<IReadOnlyList<ArtistAlbumScopeGroup>> GetAlbumsByRole(Guid artistId, CancellationToken cancellationToken = default)
	{
		return artistProvider.GetAlbumsByRole(artistId, cancellationToken);
	}

	public Task<ArtistView?> UpdateBioAndWikipedia(Guid artistId, string? biography, string? wikipediaUrl, string? lastFmUrl, CancellationToken cancellationToken = default)
	{
		return artistProvider.UpdateBioAndWikipedia(artistId, biography, wikipediaUrl, lastFmUrl, cancellationToken);
	}

	public Task<ArtistView?> CreateOrGetArtistView(string artistName, CancellationToken cancellationToken = default)
	{
		return artistProvider.CreateOrGetArtistView(artistName, cancellationToken);
	}

	/// <summary>
	/// The defaults of 2 session jumps and 10 pages are passed on as given; nothing here checks
	/// their range.
	/// </summary>
	public Task<PlayCountResult> GetArtistPlayCount(ArtistView artist, int sessionMinJumps = 2, int maxPages = 10, CancellationToken cancellationToken = default)
	{
		return artistProvider.GetArtistPlayCount(artist, sessionMinJumps, maxPages, cancellationToken);
	}

	public Task<IReadOnlyList<ArtworkCandidate>?> GetArtistArtworkCandidates(Guid artistId, CancellationToken cancellationToken = default)
	{
		return artistProvider.GetArtistArtworkCandidates(artistId, cancellationToken);
	}

	public Task EnsureDiscography(string artistName, CancellationToken cancellationToken = default)
	{
		return artistProvider.EnsureDiscography(artistName, cancellationToken);
	}

	public Task DiscoverArtistAlbumsFromDiscogsAggressive(string artistName, CancellationToken cancellationToken = default)
	{
		return artistProvider.DiscoverArtistAlbumsFromDiscogsAggressive(artistName, cancellationToken);
	}

	public Task<ArtistAlbumsFetchResult?> FetchAndImportAlbumsFromDiscogs(string artistName, CancellationToken cancellationToken = default)
	{
		return artistProvider.FetchAndImportAlbumsFromDiscogs(artistName, cancellationToken);
	}

	/// <summary>
	/// Awaits the provider rather than returning its task, because the result may need changing
	/// before the caller sees it.
	/// </summary>
	public async Task<ArtistImageSearchResult?> FindArtistImage(string artistName, CancellationToken cancellationToken = default)
	{
		var result = await artistProvider.FindArtistImage(artistName, cancellationToken);

		// A null result, or a result with no bytes, skips registration and is returned exactly as
		// the provider gave it.
		if (result is not null && result.ImageBytes is not null)
		{
			// The registration is awaited, so the bytes are in the bridge under RemoteImageUrl
			// before the caller gets the result. The URL is taken as non-null whenever bytes are
			// present.
			await dispatcher.InvokeAsync(() => { RemoteImageBridge.Register(result.RemoteImageUrl!, result.ImageBytes!); });
			// The record copy clears only ImageBytes and keeps the URL, so the image data lives in
			// the bridge and not in the returned result.
			return result with { ImageBytes = null };
		}

		return result;
	}

	public Task<ArtistSearchResult> FindSimilarAndRelatedArtists(Guid artistId, string? bio, CancellationToken cancellationToken = default)
	{
		return artistProvider.FindSimilarAndRelatedArtists(artistId, bio, cancellationToken);
	}

	public Task<IReadOnlyList<MusicArtistParsedCredit>> ParseArtistCredit(string rawCredit, CancellationToken cancellationToken = default)
	{
		return artistProvider.ParseArtistCredit(rawCredit, cancellationToken);
	}

	public Task SaveLastFmUsername(Guid artistId, string username, CancellationToken cancellationToken = default)
	{
		return artistProvider.SaveLastFmUsername(artistId, username, cancellationToken);
	}

	public Task<ArtistView?> GetArtistByName(string name, CancellationToken cancellationToken = default)
	{
		return artistProvider.GetArtistByName(name, cancellationToken);
	}

	public Task<ArtistTagSuggestionSet?> SuggestArtistTags(ArtistView artist, ArtistTagSuggestionSource source, CancellationToken cancellationToken = default)
	{
		return artistProvider.SuggestArtistTags(artist, source, cancellationToken);
	}

	public Task ApplyArtistTagSuggestions(Guid artistId, IReadOnlyList<ArtistTagSuggestion> suggestions, CancellationToken cancellationToken = default)
	{
		return artistProvider.ApplyArtistTagSuggestions(artistId, suggestions, cancellationToken);
	}
}
