/*
 * Searches the Discogs database by artist and album and turns the first matching release's genre
 * and style lists into weighted genres and subgenres. EnrichAsync reads the stored token, skips
 * tracks with no artist, and runs FetchGenresAsync through the shared rate limiter under the
 * "Discogs" key. Cancellation reaches the caller, while any other failure is logged and yields
 * null. GetAvailability reports only whether a credential is stored.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.MetadataEnrichment.RateLimiting;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.MetadataEnrichment.Enrichers;

public class DiscogsEnricher(
    IHttpClientFactory httpClientFactory,
    ApiRateLimiter rateLimiter,
    IApiCredentialProvider credentials,
    ILogger<DiscogsEnricher> logger) : IMetadataEnricher, IMetadataEnricherAvailability
{
    public string SourceName => "discogs";
    public int Priority => 70;

    private const string CredentialResource = "MusicPlayer:Discogs";
    private const string CredentialUserName = "token";

    public async Task<EnrichmentResult?> EnrichAsync(EnrichmentRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null or empty token skips the track with a null result, so no unauthenticated request
        // is sent.
        string? token = credentials.GetCredential(CredentialResource);
        if (string.IsNullOrEmpty(token))
        {
            logger.LogInformation("Discogs credential not configured, skipping track {TrackId}", request.TrackId);
            return null;
        }

        // Only the artist is required; a missing album still searches, with an empty release
        // title.
        if (string.IsNullOrWhiteSpace(request.Artist)) return null;

        try
        {
            // Rethrowing OperationCanceledException below keeps a cancelled call from being logged
            // and swallowed as a source failure.
            return await rateLimiter.ExecuteAsync("Discogs",
                () => FetchGenresAsync(request, token, cancellationToken),
                cancellationToken);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Discogs enrichment failed for track {TrackId}", request.TrackId);
            return null;
        }
        finally
        {
            token = null;
        }
    }

    public EnricherAvailability GetAvailability()
    {
        if (!credentials.HasCredential(CredentialResource))
            return new EnricherAvailability(false, "Discogs credential not configured.");
        return new EnricherAvailability(true, null);
    }

    private async Task<EnrichmentResult?> FetchGenresAsync(EnrichmentRequest request, string token,
        CancellationToken ct)
    {
        var http = httpClientFactory.CreateClient("Discogs");
        // Escaping stops characters such as '&' or '/' from breaking the query; for example,
        // "AC/DC" becomes "AC%2FDC".
        var artist = Uri.EscapeDataString(request.Artist ?? string.Empty);
        var title = Uri.EscapeDataString(request.Album ?? string.Empty);
        // The relative path resolves against the base address of the client named "Discogs".
        string url = $"database/search?release_title={title}&artist={artist}&type=release&per_page=5";

        var httpRequest = new HttpRequestMessage(HttpMethod.Get, url);

        try
        {
            httpRequest.Headers.Add("Authorization", $"Discogs token={token}");

            var response = await http.SendAsync(httpRequest, ct);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Discogs returned {StatusCode} for track {TrackId}", (int)response.StatusCode,
                    request.TrackId);
                return null;
            }

            DiscogsSearchResponse? searchResponse = await response.Content.ReadFromJsonAsync<DiscogsSearchResponse>(ct);
            // Only the first of up to five results is used; an empty or missing result list
            // returns null.
            DiscogsResult? release = searchResponse?.Results?.FirstOrDefault();
            if (release is null) return null;

            // Every genre gets the value 80 and only the first is marked primary, so
            // ["Rock","Pop"] makes Rock primary; styles become subgenres at 75.
            List<EnrichedGenre> genres = (release.Genre ?? [])
                .Select((g, i) => new EnrichedGenre(g, i == 0, 80))
                .ToList();
            List<EnrichedSubgenre> subgenres = (release.Style ?? [])
                .Select(s => new EnrichedSubgenre(s, 75))
                .ToList();

            return new EnrichmentResult(
                Source: SourceName,
                Genres: genres,
                Subgenres: subgenres);
        }
        finally
        {
            // Disposing in finally also covers the early returns and any exception from the send
            // or parse.
            httpRequest.Dispose();
        }
    }

    /// <summary>
    /// Only the fields that are read are mapped; other JSON properties are ignored during
    /// deserialization.
    /// </summary>
    private record DiscogsSearchResponse([property: JsonPropertyName("results")] List<DiscogsResult>? Results);
    private record DiscogsResult(
        [property: JsonPropertyName("genre")] List<string>? Genre,
        [property: JsonPropertyName("style")] List<string>? Style);
}
