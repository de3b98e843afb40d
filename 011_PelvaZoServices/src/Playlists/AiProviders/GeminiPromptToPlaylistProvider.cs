/*
 * Interprets a playlist prompt by calling the Gemini generateContent REST endpoint directly over
 * HTTP. An API key from the credential provider must be present, or the request stops before any
 * database or network work. The model comes from the user-preferences row with the lowest Id, with
 * a built-in fallback. The built prompt is posted as a single user turn, and the JSON reply is
 * walked down to the first candidate's first text part. That text goes to the shared prompt
 * builder's parser. HTTP errors and thrown exceptions become Failed, unparseable text becomes
 * NoInterpretation, and cancellation is rethrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed class GeminiPromptToPlaylistProvider : IPromptToPlaylistProvider
{
    /// <summary>
    /// Name under which the API key is looked up in the credential provider.
    /// </summary>
    private const string CredentialResource = "PelvaZo:GeminiApiKey";
    /// <summary>
    /// Used when there is no preferences row, or when its model is null, empty or whitespace.
    /// </summary>
    private const string DefaultModel = "gemini-2.0-flash";
    private readonly IApiCredentialProvider _credentials;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly ILogger<GeminiPromptToPlaylistProvider> _logger;

    public string ProviderName => "gemini";

    public GeminiPromptToPlaylistProvider(
        IApiCredentialProvider credentials,
        IHttpClientFactory httpClientFactory,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        ILogger<GeminiPromptToPlaylistProvider> logger)
    {
        _credentials = credentials;
        _httpClientFactory = httpClientFactory;
        _contextFactory = contextFactory;
        _logger = logger;
    }

    private async Task<string> GetModelAsync(CancellationToken ct)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var prefs = await ctx.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        // For example, a stored model of "  " yields DefaultModel, and a stored model of
        // "gemini-x" is used as written.
        return string.IsNullOrWhiteSpace(prefs?.GeminiApiModel) ? DefaultModel : prefs.GeminiApiModel;
    }

    public async Task<PromptToPlaylistProviderResult> InterpretAsync(AiPromptToPlaylistRequest request,
        CancellationToken cancellationToken = default)
    {
        // A missing or blank key returns Unavailable at once, so the model lookup and the HTTP
        // call never happen.
        var apiKey = _credentials.GetCredential(CredentialResource);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Unavailable, null,
                "No Gemini API key configured.");
        }

        var model = await GetModelAsync(cancellationToken);
        // The URL built below is relative, so it resolves against this named client's BaseAddress.
        var client = _httpClientFactory.CreateClient("Gemini");
        var prompt = PromptToPlaylistPromptBuilder.Build(request, strictOutput: false);

        // Anonymous-type property names are serialized as written, which produces the keys
        // contents, role, parts, text, generationConfig and maxOutputTokens. The reply is capped
        // at 1200 output tokens.
        var payload = JsonSerializer.Serialize(new
        {
            contents = new[]
            {
                new { role = "user", parts = new[] { new { text = prompt } } }
            },
            generationConfig = new
            {
                maxOutputTokens = 1200
            }
        });

        // The model is placed into the path without escaping. The default gives
        // /v1beta/models/gemini-2.0-flash:generateContent.
        var url = $"/v1beta/models/{model}:generateContent";
        using var message = new HttpRequestMessage(HttpMethod.Post, url);
        message.Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
        // The key travels in a request header, not in the query string.
        message.Headers.Add("x-goog-api-key", apiKey);

        try
        {
            using var response = await client.SendAsync(message, cancellationToken);

            // On a non-success status the body is never read. Only the numeric code reaches the
            // caller, for example "Gemini returned HTTP 429."
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Gemini prompt-to-playlist request failed with HTTP {Status}", response.StatusCode);
                return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null,
                    $"Gemini returned HTTP {(int)response.StatusCode}.");
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A malformed body makes Deserialize throw, and the catch below turns that into
            // Failed. Matching is case-sensitive and relies on the JsonPropertyName attributes.
            var parsed = JsonSerializer.Deserialize<GeminiResponse>(body);
            // Only the first candidate's first part is used. A missing candidates list, content or
            // part falls through the null-conditionals to an empty string, which then goes to
            // Parse.
            var text = parsed?.Candidates?.FirstOrDefault()?.Content?.Parts?.FirstOrDefault()?.Text ?? string.Empty;
            var result = PromptToPlaylistPromptBuilder.Parse(text);

            return result is null
                ? new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.NoInterpretation, null,
                    "Gemini returned an invalid response.")
                : new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Success, result);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Gemini prompt-to-playlist request failed");
            return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, ex.Message);
        }
    }

    /// <summary>
    /// Mirrors only the response members this code reads. Unknown JSON members are ignored during
    /// deserialization.
    /// </summary>
    private sealed class GeminiResponse
    {
        [JsonPropertyName("candidates")]
        public List<GeminiCandidate>? Candidates { get; set; }
    }

    private sealed class GeminiCandidate
    {
        [JsonPropertyName("content")]
        public GeminiContent? Content { get; set; }
    }

    private sealed class GeminiContent
    {
        [JsonPropertyName("parts")]
        public List<GeminiPart>? Parts { get; set; }
    }

    private sealed class GeminiPart
    {
        [JsonPropertyName("text")]
        public string? Text { get; set; }
    }
}
