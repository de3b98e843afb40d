/*
 * Posts one non-streaming generate request to Ollama, with a prompt that embeds the curation
 * request as JSON, then pulls a JSON object out of the model's text. The base URL and model are
 * read from the first preferences row on each call; with no model it returns Unavailable without
 * calling out. HTTP errors and other exceptions become Failed results, and text with no readable
 * object becomes NoSuggestion.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists.AiProviders;

/// <summary>
/// Asks the Ollama server of the first UserPreferences row (OllamaBaseUrl, or the local default
/// address) for a playlist description and naming hints.
/// </summary>
public sealed class OllamaPlaylistCurationProvider(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IHttpClientFactory httpClientFactory,
    ILogger<OllamaPlaylistCurationProvider> logger) : IPlaylistCurationProvider
{
    /// <summary>
    /// Web defaults give camelCase names when the request is serialised into the prompt, and
    /// case-insensitive matching when the answer is read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string ProviderName => "ollama";

    public async Task<PlaylistCurationProviderResult> GenerateAsync(
        AiPlaylistCurationRequest request,
        CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
        // Trailing slashes are dropped before "/api/generate" is appended; a missing URL falls
        // back to the local default port.
        var baseUrl = prefs?.OllamaBaseUrl?.TrimEnd('/') ?? "http://localhost:11434";
        var model = prefs?.OllamaMetadataSuggestionModel?.Trim();
        if (string.IsNullOrWhiteSpace(model))
            return new(ProviderName, PlaylistCurationProviderStatus.Unavailable, Message: "No Ollama model configured.");

        // With stream false, Ollama replies with one JSON object whose response field holds the
        // whole text.
        var payload = JsonSerializer.Serialize(new { model, prompt = BuildPrompt(request), stream = false, options = new { temperature = 0.4 } });
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/generate");
        httpRequest.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        // Cancellation is not caught here, so a timeout token from the caller surfaces as
        // cancellation where it can be recognised.
        try
        {
            using var response = await httpClientFactory.CreateClient("Ollama").SendAsync(httpRequest, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new(ProviderName, PlaylistCurationProviderStatus.Failed, Message: $"Ollama returned HTTP {(int)response.StatusCode}.");
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A body that isn't JSON throws JsonException and ends in the Failed handler below,
            // and a missing response field gives NoSuggestion. An answer with both fields empty
            // still returns Success, which AiPlaylistCurationService then reports as NoSuggestion.
            var answer = Parse(JsonSerializer.Deserialize<OllamaGenerateResponse>(body)?.Response);
            return answer is null
                ? new(ProviderName, PlaylistCurationProviderStatus.NoSuggestion, Message: $"Ollama model '{model}' returned no playlist notes.")
                : new(ProviderName, PlaylistCurationProviderStatus.Success, answer.Description, answer.CurationHints);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Ollama playlist curation request failed");
            return new(ProviderName, PlaylistCurationProviderStatus.Failed, Message: ex.Message);
        }
    }

    private static string BuildPrompt(AiPlaylistCurationRequest request) => $$"""
        You write short notes for a playlist in a personal music library.
        Return ONLY a JSON object with this shape:
        { "description": "2-3 sentences about the playlist", "curationHints": ["short naming or sequencing hint"] }

        Rules:
        - Ground the description in the supplied tracks, genres, moods and seeds.
        - Return at most 5 curationHints.
        - Do not return commentary outside the JSON object.

        Context:
        {{JsonSerializer.Serialize(request, JsonOptions)}}
        """;

    /// <summary>The JSON object between the first '{' and the last '}' of the model's text, or null.</summary>
    private static CurationAnswer? Parse(string? text)
    {
        var start = text?.IndexOf('{') ?? -1;
        var end = text?.LastIndexOf('}') ?? -1;
        // No '{', or no '}' after it, means no object; for Here: {"description":"Late-night jazz"}
        // Enjoy, the slice runs from the first brace to the last one.
        if (start < 0 || end <= start)
            return null;
        try
        {
            return JsonSerializer.Deserialize<CurationAnswer>(text![start..(end + 1)], JsonOptions);
        }
        catch (JsonException)
        {
            // Text between the braces that isn't valid JSON, or doesn't fit the record, yields
            // null instead of an exception.
            return null;
        }
    }

    private sealed record CurationAnswer(string? Description, List<string>? CurationHints);

    private sealed class OllamaGenerateResponse
    {
        [JsonPropertyName("response")]
        public string? Response { get; set; }
    }
}
