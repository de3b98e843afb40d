/*
 * Fetches genre, mood, style, music-video and artwork data for one track from TheAudioDB.
 * EnrichAsync reads the API key on every call and returns null when there is no key, or when
 * artist and title are both blank. Otherwise it runs FetchAsync inside the shared rate limiter,
 * and any failure other than cancellation is logged and turned into null. FetchAsync tries the
 * MusicBrainz id lookup first. It falls back to the artist-and-title search only when that finds
 * nothing and both fields are present, then maps the first track returned into an
 * EnrichmentResult. GetAvailability answers from the credential provider alone and makes no
 * network call.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.MetadataEnrichment.RateLimiting;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.MetadataEnrichment.Enrichers;

/// <summary>
/// Enricher backed by TheAudioDB.com — a community music database with
/// optional per-track MusicVid video URLs.
///
/// Requires an API key stored under credential resource "MusicPlayer:TheAudioDb"
/// via ApiCredentialProvider; without it the enricher skips every track.
///
/// Requests are run through ApiRateLimiter under the "TheAudioDb" resource.
/// </summary>
public class TheAudioDbEnricher : IMetadataEnricher, IMetadataEnricherAvailability
{
    /// <summary>
    /// Shared by EnrichAsync, which reads the value with GetCredential, and GetAvailability, which
    /// only asks HasCredential.
    /// </summary>
    private const string CredentialResource = "MusicPlayer:TheAudioDb";

    private readonly IHttpClientFactory       _httpClientFactory;
    private readonly ApiRateLimiter           _rateLimiter;
    private readonly IApiCredentialProvider   _credentials;
    private readonly ILogger<TheAudioDbEnricher> _logger;

    public string SourceName => "theaudiodb";
    public int    Priority   => 65;

    public TheAudioDbEnricher(
        IHttpClientFactory httpClientFactory,
        ApiRateLimiter     rateLimiter,
        IApiCredentialProvider credentials,
        ILogger<TheAudioDbEnricher> logger)
    {
        _httpClientFactory = httpClientFactory;
        _rateLimiter       = rateLimiter;
        _credentials       = credentials;
        _logger            = logger;
    }

    public async Task<EnrichmentResult?> EnrichAsync(
        EnrichmentRequest request,
        CancellationToken cancellationToken = default)
    {
        // Read API key fresh on each request — key can be updated without restart.
        var apiKey = _credentials.GetCredential(CredentialResource);
        // A whitespace-only key passes this check and is sent as-is.
        if (string.IsNullOrEmpty(apiKey))
        {
            _logger.LogInformation(
                "TheAudioDB credential not configured, skipping track {TrackId}",
                request.TrackId);
            return null;
        }

        // This returns early only when both are blank. With just one present the call still goes
        // through the limiter, but FetchAsync's name search needs both, so without an MBID it ends
        // with null.
        if (string.IsNullOrWhiteSpace(request.Artist) && string.IsNullOrWhiteSpace(request.Title))
            return null;

        try
        {
            // The lambda defers FetchAsync so it runs inside ApiRateLimiter under the "TheAudioDb"
            // resource. It captures the key read at the top of this call.
            return await _rateLimiter.ExecuteAsync(
                "TheAudioDb",
                () => FetchAsync(request, apiKey, cancellationToken),
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of the general catch below.
            // TaskCanceledException, which HttpClient also raises on timeout, is a subtype and
            // escapes here too.
            throw;
        }
        catch (Exception ex)
        {
            // HTTP, JSON and limiter errors end up here as a warning and a null result, so this
            // source's failure does not reach the caller as an exception.
            _logger.LogWarning(ex, "TheAudioDB enrichment failed for track {TrackId}", request.TrackId);
            return null;
        }
    }

    /// <summary>
    /// Reports whether the TheAudioDB API key is configured.
    /// </summary>
    public EnricherAvailability GetAvailability()
    {
        if (!_credentials.HasCredential(CredentialResource))
            return new EnricherAvailability(false, "TheAudioDB credential not configured.");
        return new EnricherAvailability(true, null);
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private async Task<EnrichmentResult?> FetchAsync(
        EnrichmentRequest request,
        string apiKey,
        CancellationToken ct)
    {
        // The URLs built in the lookup methods are relative, so they resolve against this named
        // client's base address.
        var client = _httpClientFactory.CreateClient("TheAudioDb");
        AudioDbTrack? audioDbTrack = null;

        // Prefer MBID lookup when available — higher confidence
        if (!string.IsNullOrWhiteSpace(request.MusicBrainzId))
            audioDbTrack = await LookupByMbidAsync(client, apiKey, request.MusicBrainzId!, ct);

        // Fall back to artist+title search
        if (audioDbTrack is null
            && !string.IsNullOrWhiteSpace(request.Artist)
            && !string.IsNullOrWhiteSpace(request.Title))
        {
            audioDbTrack = await SearchByNameAsync(
                client, apiKey, request.Artist!, request.Title!, ct);
        }

        // Reached when neither lookup found a track, or when neither could run.
        if (audioDbTrack is null) return null;

        _logger.LogInformation("TheAudioDB found data for track {TrackId}", request.TrackId);

        // Genre, mood and style fields are each taken over as a single value.
        var genres = new List<EnrichedGenre>();
        // Confidence values are fixed: genre 70 and marked primary, mood and style 65. For
        // example, Genre "Rock" with a blank Mood gives one genre entry and Moods null.
        if (!string.IsNullOrWhiteSpace(audioDbTrack.Genre))
            genres.Add(new EnrichedGenre(audioDbTrack.Genre, IsPrimary: true, Confidence: 70));

        var moods = new List<EnrichedMood>();
        if (!string.IsNullOrWhiteSpace(audioDbTrack.Mood))
            moods.Add(new EnrichedMood(audioDbTrack.Mood, Confidence: 65));

        var subgenres = new List<EnrichedSubgenre>();
        if (!string.IsNullOrWhiteSpace(audioDbTrack.Style))
            subgenres.Add(new EnrichedSubgenre(audioDbTrack.Style, Confidence: 65));

        // TheAudioDB provides no BPM or audio features, so those stay null.
        return new EnrichmentResult(
            Source:                   SourceName,
            Genres:                   genres.Count > 0 ? genres : null,
            Subgenres:                subgenres.Count > 0 ? subgenres : null,
            Moods:                    moods.Count > 0 ? moods : null,
            MusicVideoUrl:            NullIfEmpty(audioDbTrack.MusicVid),
            AlbumArtworkUrl:          NullIfEmpty(audioDbTrack.AlbumThumb),
            ArtistArtworkUrl:         NullIfEmpty(audioDbTrack.ArtistThumb));
    }

    private async Task<AudioDbTrack?> LookupByMbidAsync(
        HttpClient client, string apiKey, string mbid, CancellationToken ct)
    {
        // https://www.theaudiodb.com/api/v1/json/{key}/track-mb-id.php?i={mbid}
        var url = $"{Uri.EscapeDataString(apiKey)}/track-mb-id.php?i={mbid}";
        var response = await client.GetAsync(url, ct);
        // A non-success status gives null rather than an exception, so FetchAsync can still try
        // the name search.
        if (!response.IsSuccessStatusCode) return null;
        var data = await response.Content.ReadFromJsonAsync<AudioDbTrackResponse>(ct);
        // The "track" array may be missing or empty in the JSON; either way this yields null, and
        // only the first match is used.
        return data?.Track?.FirstOrDefault();
    }

    private async Task<AudioDbTrack?> SearchByNameAsync(
        HttpClient client, string apiKey, string artist, string title, CancellationToken ct)
    {
        // https://www.theaudiodb.com/api/v1/json/{key}/searchtrack.php?s={artist}&t={track}
        var s = Uri.EscapeDataString(artist);
        // Artist, title and key are each escaped so spaces and ampersands cannot break the query
        // string.
        var t = Uri.EscapeDataString(title);
        var url = $"{Uri.EscapeDataString(apiKey)}/searchtrack.php?s={s}&t={t}";
        var response = await client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode) return null;
        var data = await response.Content.ReadFromJsonAsync<AudioDbTrackResponse>(ct);
        return data?.Track?.FirstOrDefault();
    }

    /// <summary>
    /// Keeps blank artwork or video fields out of the result, so they arrive as null rather than
    /// empty strings.
    /// </summary>
    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;

    // ── API response models ───────────────────────────────────────────────────

    private record AudioDbTrackResponse(
        [property: JsonPropertyName("track")]
        List<AudioDbTrack>? Track);

    /// <summary>
    /// Each JSON field maps to one property; fields the response has beyond these are not read.
    /// </summary>
    private record AudioDbTrack(
        [property: JsonPropertyName("strGenre")]     string? Genre,
        [property: JsonPropertyName("strMood")]      string? Mood,
        [property: JsonPropertyName("strStyle")]     string? Style,
        [property: JsonPropertyName("strMusicVid")]  string? MusicVid,
        [property: JsonPropertyName("strAlbumThumb")] string? AlbumThumb,
        [property: JsonPropertyName("strArtistThumb")] string? ArtistThumb);
}
