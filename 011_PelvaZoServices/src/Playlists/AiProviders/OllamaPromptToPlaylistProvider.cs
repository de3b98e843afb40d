/*
 * Sends a playlist prompt to an Ollama server's generate endpoint, taking the server URL and model
 * from the stored user preferences. A blank model gives Unavailable before any HTTP call. The
 * request is non-streaming, and the reply's response field is parsed into the interpretation. HTTP
 * errors and any exception other than cancellation give Failed, and unparseable text gives
 * NoInterpretation. The database context stays open for the whole call and is disposed in the
 * outer finally.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed class OllamaPromptToPlaylistProvider(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IHttpClientFactory httpClientFactory,
    ILogger<OllamaPromptToPlaylistProvider> logger)
    : IPromptToPlaylistProvider
{
    public string ProviderName => "ollama";

    public async Task<PromptToPlaylistProviderResult> InterpretAsync(
        AiPromptToPlaylistRequest request,
        CancellationToken cancellationToken = default)
    {
        // The context is created outside the try and disposed in finally. It is therefore released
        // on every exit, including the early Unavailable return, cancellation and the inner catch.
        var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            var prefs = await context.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
            var baseUrl = prefs?.OllamaBaseUrl?.TrimEnd('/') ?? "http://localhost:11434";
            // The model is trimmed, and a null or whitespace value leads to the Unavailable return
            // below.
            var model = prefs?.OllamaMetadataSuggestionModel?.Trim();
            if (string.IsNullOrWhiteSpace(model))
            {
                return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Unavailable, null, "No Ollama model configured.");
            }

            var client = httpClientFactory.CreateClient("Ollama");
            // With stream set to false, Ollama answers with one JSON object rather than chunks, so
            // the body deserializes in one piece. The low temperature narrows how much the output
            // varies.
            var payload = JsonSerializer.Serialize(new
            {
                model,
                prompt = PromptToPlaylistPromptBuilder.Build(request, strictOutput: false),
                stream = false,
                options = new { temperature = 0.3 },
            });

            // The URL is absolute, so this request does not depend on a base address on the named
            // client.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/generate");
            httpRequest.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            try
            {
                var response = await client.SendAsync(httpRequest, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("Ollama prompt-to-playlist request failed with HTTP {Status}", response.StatusCode);
                    return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, $"Ollama returned HTTP {(int)response.StatusCode}.");
                }

                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                var envelope = JsonSerializer.Deserialize<OllamaGenerateResponse>(body);
                // A null envelope or a missing response field becomes an empty string before
                // parsing.
                var parsed = PromptToPlaylistPromptBuilder.Parse(envelope?.Response ?? string.Empty);
                if (parsed is null)
                {
                    // Unlike the other failure messages, this one names the configured model.
                    return new PromptToPlaylistProviderResult(
                        ProviderName,
                        PromptToPlaylistProviderStatus.NoInterpretation,
                        null,
                        $"Ollama model '{model}' returned an invalid response.");
                }

                return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Success, parsed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // This catch sits inside the outer try, so the context is still disposed after it
                // returns.
                logger.LogWarning(ex, "Ollama prompt-to-playlist request failed");
                return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, ex.Message);
            }
        }
        finally
        {
            await context.DisposeAsync();
        }
    }

    /// <summary>
    /// Only the response field of Ollama's reply is mapped; other fields are ignored.
    /// </summary>
    private sealed class OllamaGenerateResponse
    {
        [JsonPropertyName("response")]
        public string? Response { get; set; }
    }
}
