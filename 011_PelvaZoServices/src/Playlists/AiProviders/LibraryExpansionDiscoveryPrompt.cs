/*
 * Builds the text prompt that asks a language model for up to four artist or album suggestions
 * close to a playlist's direction, and turns the model's reply back into validated suggestions.
 * Build serializes the request into a JSON context block and embeds it in fixed instructions.
 * Parse cuts the outermost JSON object out of the reply, deserializes it into the private shape
 * classes, and passes each entry through NormalizeRecommendation. NormalizeRecommendation drops
 * invalid entries and trims, truncates and clamps the rest. Both directions share one set of
 * web-default serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists.AiProviders;

public static class LibraryExpansionDiscoveryPrompt
{
    /// <summary>
    /// Web defaults write camelCase names and match names case-insensitively on input, so the
    /// context keys and the reply keys line up with the names the prompt uses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Build(LibraryExpansionDiscoveryRequest request)
    {
        // PlaylistName is not renamed, so the camelCase policy writes it as playlistName. The
        // other members are named to match the keys the rules below refer to, such as
        // knownLibraryArtists.
        var context = JsonSerializer.Serialize(new
        {
            request.PlaylistName,
            seeds = request.Seeds,
            sampleTracks = request.SampleTracks,
            knownLibraryArtists = request.KnownLibraryArtists,
            knownLibraryAlbums = request.KnownLibraryAlbums,
        }, JsonOptions);

        // The double-dollar raw string keeps single braces literal for the example JSON, so only
        // the doubled-brace placeholder is filled in, with the context.
        return $$"""
            You help discover new music artists and albums for a personal desktop music library.
            Suggest artists or albums that are not already represented in the known library items.
            Return ONLY a JSON object with this shape:
            {
              "recommendations": [
                {
                  "recommendationType": "artist",
                  "artistName": "Artist Name",
                  "albumTitle": null,
                  "normalizedConfidence": 0,
                  "supportingSignalCount": 0,
                  "recommendedTrackTitle": "optional track to start with",
                  "descriptorSummary": "up to three short descriptors",
                  "seedSummary": "short seed-based rationale",
                  "explanation": "1-2 sentence grounded explanation"
                }
              ]
            }

            Rules:
            - Return at most 4 recommendations total.
            - Return no more than 2 artist recommendations and 2 album recommendations.
            - Ground every recommendation in the supplied playlist seeds and sample tracks.
            - Prefer discoveries that feel adjacent to the playlist's current direction, not generic popular picks.
            - Do not recommend artists already listed in knownLibraryArtists.
            - Do not recommend albums already listed in knownLibraryAlbums.
            - recommendationType must be either "artist" or "album".
            - artistName is required for every recommendation.
            - albumTitle is required only for album recommendations.
            - normalizedConfidence and supportingSignalCount must be integers from 0 to 100 and 1 to 12 respectively.
            - recommendedTrackTitle is optional but useful when there is an obvious entry point.
            - descriptorSummary is optional and should be a short comma-separated phrase like "dream pop, nocturnal, analog-synth".
            - Keep seedSummary short and specific.
            - Keep explanation concise and user-facing.
            - Do not return commentary outside the JSON object.

            Context:
            {{context}}
            """;
    }

    public static LibraryExpansionDiscoveryResponse? Parse(string? text)
    {
        // Empty or whitespace-only replies give null, which the Ollama provider reports as
        // NoRecommendations.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Slicing from the first opening brace to the last closing brace copes with prose or code
        // fences around the object: 'Here you go: {...} Enjoy' keeps only the braces and what lies
        // between them.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        // If there are no braces, or the last closing brace comes before the first opening one,
        // the result is null.
        if (start < 0 || end < 0 || end <= start)
            return null;

        PromptResponse? response;
        // Text that is not valid JSON makes the deserializer throw rather than return null, and
        // this method does not catch it.
        response = JsonSerializer.Deserialize<PromptResponse>(text[start..(end + 1)], JsonOptions);

        if (response?.Recommendations == null)
            return null;

        // Invalid entries are filtered out, so a reply whose entries all fail validation still
        // gives a response with an empty list rather than null. Distinct relies on the suggestion
        // type's own equality.
        var recommendations = response.Recommendations
            .Select(NormalizeRecommendation)
            .Where(x => x != null)
            .Cast<LibraryExpansionDiscoverySuggestion>()
            .Distinct()
            .ToList();

        return new LibraryExpansionDiscoveryResponse(recommendations);
    }

    private static LibraryExpansionDiscoverySuggestion? NormalizeRecommendation(PromptRecommendation recommendation)
    {
        // A JSON null element in the recommendations array arrives here as null.
        if (recommendation == null)
            return null;

        // Type matching ignores case and surrounding spaces, so ' Album ' becomes 'album'.
        var recommendationType = recommendation.RecommendationType?.Trim().ToLowerInvariant();
        if (recommendationType is not ("artist" or "album"))
            return null;

        var artistName = recommendation.ArtistName?.Trim();
        if (string.IsNullOrWhiteSpace(artistName))
            return null;

        // An artist suggestion keeps an album title if one was given; only album suggestions
        // require one.
        var albumTitle = string.IsNullOrWhiteSpace(recommendation.AlbumTitle) ? null : recommendation.AlbumTitle.Trim();
        if (recommendationType == "album" && string.IsNullOrWhiteSpace(albumTitle))
            return null;

        // Text fields are trimmed and cut to 256, 300 or 1000 characters, and blank optional texts
        // become null. Missing numbers get a default before clamping: a confidence of 150 becomes
        // 100, a missing signal count becomes 1, and a count of 40 becomes 12.
        return new LibraryExpansionDiscoverySuggestion(
            recommendationType,
            artistName.Length > 256 ? artistName[..256] : artistName,
            albumTitle?.Length > 256 ? albumTitle[..256] : albumTitle,
            Math.Clamp(recommendation.NormalizedConfidence ?? 0, 0, 100),
            Math.Clamp(recommendation.SupportingSignalCount ?? 1, 1, 12),
            string.IsNullOrWhiteSpace(recommendation.RecommendedTrackTitle) ? null : recommendation.RecommendedTrackTitle.Trim() is var trackTitle && trackTitle.Length > 256 ? trackTitle[..256] : recommendation.RecommendedTrackTitle.Trim(),
            string.IsNullOrWhiteSpace(recommendation.DescriptorSummary) ? null : recommendation.DescriptorSummary.Trim() is var descriptorSummary && descriptorSummary.Length > 300 ? descriptorSummary[..300] : recommendation.DescriptorSummary.Trim(),
            string.IsNullOrWhiteSpace(recommendation.SeedSummary) ? null : recommendation.SeedSummary.Trim() is var seedSummary && seedSummary.Length > 300 ? seedSummary[..300] : recommendation.SeedSummary.Trim(),
            string.IsNullOrWhiteSpace(recommendation.Explanation) ? null : recommendation.Explanation.Trim() is var explanation && explanation.Length > 1000 ? explanation[..1000] : recommendation.Explanation.Trim());
    }

    /// <summary>
    /// Every field in the private reply shapes is nullable, so partial entries still deserialize
    /// and are then judged in NormalizeRecommendation.
    /// </summary>
    private sealed class PromptResponse
    {
        [JsonPropertyName("recommendations")]
        public List<PromptRecommendation>? Recommendations { get; set; }
    }

    private sealed class PromptRecommendation
    {
        [JsonPropertyName("recommendationType")]
        public string? RecommendationType { get; set; }

        [JsonPropertyName("artistName")]
        public string? ArtistName { get; set; }

        [JsonPropertyName("albumTitle")]
        public string? AlbumTitle { get; set; }

        [JsonPropertyName("normalizedConfidence")]
        public int? NormalizedConfidence { get; set; }

        [JsonPropertyName("supportingSignalCount")]
        public int? SupportingSignalCount { get; set; }

        [JsonPropertyName("recommendedTrackTitle")]
        public string? RecommendedTrackTitle { get; set; }

        [JsonPropertyName("descriptorSummary")]
        public string? DescriptorSummary { get; set; }

        [JsonPropertyName("seedSummary")]
        public string? SeedSummary { get; set; }

        [JsonPropertyName("explanation")]
        public string? Explanation { get; set; }
    }
}
