/*
 * Calls the Anthropic Messages API over HTTP to interpret a playlist prompt. InterpretAsync first
 * reads the API key from the credential provider, then resolves the model from the stored user
 * preferences. It posts a single user message built from the request and parses the text of the
 * first returned content block. A missing key gives Unavailable before any database or network
 * access. HTTP errors and any exception other than cancellation give Failed, and text that cannot
 * be parsed gives NoInterpretation.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed class AnthropicPromptToPlaylistProvider(
    IApiCredentialProvider credentials,
    IHttpClientFactory httpClientFactory,
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    ILogger<AnthropicPromptToPlaylistProvider> logger)
    : IPromptToPlaylistProvider
{
    /// <summary>
    /// Name under which the API key is looked up in the credential provider.
    /// </summary>
    private const string CredentialResource = "PelvaZo:AnthropicApiKey";
    /// <summary>
    /// Used when there is no preferences row or its model field is blank.
    /// </summary>
    private const string DefaultModel = "claude-haiku-4-5-20251001";
    /// <summary>
    /// Sent as the anthropic-version header on every request.
    /// </summary>
    private const string AnthropicVersion = "2023-06-01";

    public string ProviderName => "anthropic";

    private async Task<string> GetModelAsync(CancellationToken ct)
    {
        await using var ctx = await contextFactory.CreateDbContextAsync(ct);
        // Preferences are read as a single row, and ordering by Id makes the lowest-Id row win if
        // several exist. AsNoTracking skips change tracking because the context is only read and
        // is disposed on return.
        var prefs = await ctx.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        // A null row, a null model, or a model of only spaces all fall back to DefaultModel.
        return string.IsNullOrWhiteSpace(prefs?.AnthropicApiModel) ? DefaultModel : prefs.AnthropicApiModel;
    }

    public async Task<PromptToPlaylistProviderResult> InterpretAsync(
        AiPromptToPlaylistRequest request,
        CancellationToken cancellationToken = default)
    {
        var apiKey = credentials.GetCredential(CredentialResource);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Unavailable, null, "No Anthropic API key configured.");
        }

        var model = await GetModelAsync(cancellationToken);

        // The request below uses the relative path /v1/messages, so the named client must have a
        // base address configured.
        var client = httpClientFactory.CreateClient("Anthropic");
        // Anonymous-object property names serialize as written, so model, max_tokens and messages
        // become the request's JSON field names. max_tokens caps the reply at 1200 tokens.
        var payload = JsonSerializer.Serialize(new
        {
            model,
            max_tokens = 1200,
            messages = new object[]
            {
                new { role = "user", content = PromptToPlaylistPromptBuilder.Build(request, strictOutput: false) },
            },
        });

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/v1/messages");
        httpRequest.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        // The key and version headers are added per request rather than to the factory-created
        // client.
        httpRequest.Headers.Add("x-api-key", apiKey);
        httpRequest.Headers.Add("anthropic-version", AnthropicVersion);

        try
        {
            var response = await client.SendAsync(httpRequest, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Anthropic prompt-to-playlist request failed with HTTP {Status}", response.StatusCode);
                // The message carries the numeric status; for example, a 429 gives "Anthropic
                // returned HTTP 429."
                return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, $"Anthropic returned HTTP {(int)response.StatusCode}.");
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var parsedBody = JsonSerializer.Deserialize<AnthropicResponse>(body);
            // Only the first content block's text is used. A null body, a missing or empty content
            // list, or a null text all collapse to an empty string, which is passed to Parse like
            // any other text.
            var text = parsedBody?.Content?.FirstOrDefault()?.Text ?? string.Empty;
            var parsed = PromptToPlaylistPromptBuilder.Parse(text);
            return parsed is null
                ? new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.NoInterpretation, null, "Anthropic returned an invalid response.")
                : new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Success, parsed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Anthropic prompt-to-playlist request failed");
            return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, ex.Message);
        }
    }

    /// <summary>
    /// Maps only the fields read above; System.Text.Json ignores the other JSON properties by
    /// default.
    /// </summary>
    private sealed class AnthropicResponse
    {
        [JsonPropertyName("content")]
        public List<ContentBlock>? Content { get; set; }
    }

    private sealed class ContentBlock
    {
        [JsonPropertyName("text")]
        public string? Text { get; set; }
    }
}
