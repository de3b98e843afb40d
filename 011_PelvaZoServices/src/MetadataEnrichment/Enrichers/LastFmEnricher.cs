/*
 * Looks up a track on the Last.fm track.getInfo web API by artist and title, and turns its top
 * tags into genre and mood entries. EnrichAsync checks that an API key is stored and that both
 * title and artist are present, then runs FetchTagsAsync through the shared rate limiter under the
 * "LastFm" key. FetchTagsAsync sends the request, reads the nested JSON records, and splits the
 * tags by a substring match against a fixed list of genre words. Every unusable outcome other than
 * cancellation comes back as null rather than an empty result: a missing key, blank input, an HTTP
 * error, no tags or an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.Extensions.Logging;
using PelvaZo.Services.MetadataEnrichment.RateLimiting;

namespace PelvaZo.Services.MetadataEnrichment.Enrichers;

public class LastFmEnricher : IMetadataEnricher, IMetadataEnricherAvailability
{
    /// <summary>Credential-store resource name.</summary>
    private const string CredentialResource = "MusicPlayer:LastFm";

    /// <summary>The credential's UserName field holds a label; the API key is the Password field.</summary>
    private const string CredentialUserName = "apikey";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ApiRateLimiter _rateLimiter;
    private readonly IApiCredentialProvider _credentials;
    private readonly ILogger<LastFmEnricher> _logger;

    // Well-known genre words — tag must contain one of these to be classified as a genre
    // rather than a mood/characteristic.
    private static readonly HashSet<string> KnownGenreWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "rock", "pop", "jazz", "classical", "metal", "hip-hop", "hip hop", "rap",
        "electronic", "dance", "r&b", "soul", "country", "folk", "blues", "punk",
        "indie", "alternative", "reggae", "latin", "ambient", "experimental",
        "soundtrack", "opera", "funk", "disco", "house", "techno", "trance",
        "drum and bass", "dubstep", "grunge", "emo", "gospel", "world", "new age",
        "ska", "swing", "bossa nova", "flamenco", "bluegrass",
    };

    /// <summary>
    /// Copied into the Source field of every result this class builds.
    /// </summary>
    public string SourceName => "lastfm";

    public int Priority => 80;

    public LastFmEnricher(
        IHttpClientFactory httpClientFactory,
        ApiRateLimiter rateLimiter,
        IApiCredentialProvider credentials,
        ILogger<LastFmEnricher> logger)
    {
        _httpClientFactory = httpClientFactory;
        _rateLimiter = rateLimiter;
        _credentials = credentials;
        _logger = logger;
    }

    /// <summary>
    /// Returns null without calling the API when the key, the title or the artist is missing; only
    /// the missing key is logged.
    /// </summary>
    public async Task<EnrichmentResult?> EnrichAsync(EnrichmentRequest request, CancellationToken cancellationToken = default)
    {
        var apiKey = _credentials.GetCredential(CredentialResource);
        if (string.IsNullOrEmpty(apiKey))
        {
            _logger.LogInformation("Last.fm credential not configured, skipping track {TrackId}", request.TrackId);
            return null;
        }

        if (string.IsNullOrWhiteSpace(request.Title) || string.IsNullOrWhiteSpace(request.Artist))
            return null;

        try
        {
            // The fetch is passed as a delegate, so the rate limiter decides when it runs; the
            // same cancellation token goes to both.
            return await _rateLimiter.ExecuteAsync("LastFm", () =>
                FetchTagsAsync(request, apiKey, cancellationToken),
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general handler so it reaches the caller instead
            // of being logged and turned into null.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as malformed JSON or a network error, is logged as a warning
            // and treated as no result.
            _logger.LogWarning(ex, "Last.fm enrichment failed for track {TrackId}", request.TrackId);
            return null;
        }
        finally
        {
            apiKey = null;
        }
    }

    /// <summary>
    /// Reports only whether a credential exists; it does not check the key against the service.
    /// </summary>
    public EnricherAvailability GetAvailability()
    {
        if (!_credentials.HasCredential(CredentialResource))
            return new EnricherAvailability(false, "Last.fm credential not configured.");

        return new EnricherAvailability(true);
    }

    private async Task<EnrichmentResult?> FetchTagsAsync(
        EnrichmentRequest request, string apiKey, CancellationToken ct)
    {
        // The query below is relative, so it relies on the base address of the "LastFm" named
        // client.
        var client = _httpClientFactory.CreateClient("LastFm");

        // Last.fm track.getInfo endpoint with top tags
        var encodedArtist = Uri.EscapeDataString(request.Artist ?? string.Empty);
        var encodedTitle = Uri.EscapeDataString(request.Title ?? string.Empty);

        // Artist and title are percent-escaped so that spaces, ampersands and other reserved
        // characters can't break the query.
        var url = $"?method=track.getInfo&artist={encodedArtist}&track={encodedTitle}&api_key={apiKey}&format=json";
        var response = await client.GetAsync(url, ct);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Last.fm returned {StatusCode} for track {TrackId}", (int)response.StatusCode, request.TrackId);
            return null;
        }

        // Any of the track, toptags and tag levels may be absent; the null-conditional chain turns
        // a missing level into a null list.
        var tags = (await response.Content.ReadFromJsonAsync<LastFmTrackResponse>(ct))?.Track?.TopTags?.Tags;

        if (tags == null || tags.Count == 0)
            return null;

        var genres = new List<EnrichedGenre>();
        var moods = new List<EnrichedMood>();

        foreach (var tag in tags)
        {
            // Nameless tags are skipped and don't affect which genre becomes primary.
            if (string.IsNullOrWhiteSpace(tag.Name))
                continue;

            // Clamp the tag count into the 0-100 scale rather than discarding the tag.
            var score = Math.Clamp(tag.Count, 1, 100);

            // A count of 0, or a count missing from the JSON, becomes 1, and 250 becomes 100. The
            // first tag classed as a genre, in API order, is marked primary.
            if (IsGenreTag(tag.Name))
                genres.Add(new EnrichedGenre(tag.Name, IsPrimary: genres.Count == 0, score));
            else
                moods.Add(new EnrichedMood(tag.Name, score));
        }

        // Lists may be empty, for example no genres when every tag is classed as a mood, but the
        // result is still returned.
        return new EnrichmentResult(
            Source: SourceName,
            Genres: genres,
            Moods: moods);
    }

    /// <summary>
    /// Matches by case-insensitive substring, so "post-rock" and "synthpop" count as genres while a
    /// tag like "chill" becomes a mood.
    /// </summary>
    private static bool IsGenreTag(string tag)
    {
        return KnownGenreWords.Any(g => tag.Contains(g, StringComparison.OrdinalIgnoreCase));
    }

    #region Last.fm JSON response types

    /// <summary>
    /// These records mirror only the fields that are read: track.toptags.tag[].name and count.
    /// </summary>
    private record LastFmTrackResponse(
        [property: JsonPropertyName("track")] LastFmTrack? Track);

    private record LastFmTrack(
        [property: JsonPropertyName("toptags")] LastFmTopTags? TopTags);

    private record LastFmTopTags(
        [property: JsonPropertyName("tag")] List<LastFmTag>? Tags);

    /// <summary>
    /// Count is a non-nullable int, so a missing count deserializes as 0.
    /// </summary>
    private record LastFmTag(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("count")] int Count);

    #endregion
}
