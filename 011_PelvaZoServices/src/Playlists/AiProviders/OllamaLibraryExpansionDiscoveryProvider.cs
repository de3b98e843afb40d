/*
 * Asks a local Ollama server for library-expansion suggestions and wraps the outcome in a provider
 * result with a status. GenerateAsync reads the first stored user preferences row for the server
 * address and the model. When no model is set it returns Unavailable. Otherwise it posts a
 * non-streaming generate request whose prompt comes from LibraryExpansionDiscoveryPrompt.Build,
 * and hands the reply text to its Parse. HTTP errors and thrown exceptions become Failed, an
 * unparseable reply becomes NoRecommendations, and cancellation is rethrown.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed class OllamaLibraryExpansionDiscoveryProvider : ILibraryExpansionDiscoveryProvider
{
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<OllamaLibraryExpansionDiscoveryProvider> _logger;

    public string ProviderName => "ollama";

    public OllamaLibraryExpansionDiscoveryProvider(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IHttpClientFactory httpClientFactory,
        ILogger<OllamaLibraryExpansionDiscoveryProvider> logger)
    {
        _contextFactory = contextFactory;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<LibraryExpansionDiscoveryProviderResult> GenerateAsync(
        LibraryExpansionDiscoveryRequest request,
        CancellationToken cancellationToken = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Ordering by Id makes the choice of row fixed when several rows exist. With no rows,
        // prefs is null and the defaults below apply.
        var prefs = await ctx.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);

        var baseUrl = prefs?.OllamaBaseUrl?.TrimEnd('/') ?? "http://localhost:11434";
        var model = prefs?.OllamaMetadataSuggestionModel?.Trim();
        // Without a model the method returns before making any HTTP call.
        if (string.IsNullOrWhiteSpace(model))
        {
            return new LibraryExpansionDiscoveryProviderResult(
                ProviderName,
                LibraryExpansionDiscoveryProviderStatus.Unavailable,
                null,
                "No Ollama discovery model configured.");
        }

        var client = _httpClientFactory.CreateClient("Ollama");
        // With stream = false the server answers with one JSON object whose response field holds
        // the whole generated text.
        var requestBody = JsonSerializer.Serialize(new
        {
            model,
            prompt = LibraryExpansionDiscoveryPrompt.Build(request),
            stream = false,
            options = new { temperature = 0.35 },
        });

        using var httpReq = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/generate");
        httpReq.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");

        try
        {
            using var res = await client.SendAsync(httpReq, cancellationToken);
            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("Ollama library expansion discovery request failed with HTTP {Status}", res.StatusCode);
                return new LibraryExpansionDiscoveryProviderResult(
                    ProviderName,
                    LibraryExpansionDiscoveryProviderStatus.Failed,
                    null,
                    $"Ollama returned HTTP {(int)res.StatusCode}.");
            }

            var raw = await res.Content.ReadAsStringAsync(cancellationToken);
            // A missing response field becomes an empty string, which Parse turns into null and so
            // into NoRecommendations. Malformed JSON, in the outer body or in the model's text,
            // throws and is reported by the catch below as Failed.
            var parsed = LibraryExpansionDiscoveryPrompt.Parse(JsonSerializer.Deserialize<OllamaGenerateResponse>(raw)?.Response ?? string.Empty);

            return parsed == null
                ? new LibraryExpansionDiscoveryProviderResult(
                    ProviderName,
                    LibraryExpansionDiscoveryProviderStatus.NoRecommendations,
                    null,
                    $"Ollama model '{model}' returned an invalid external discovery response.")
                : new LibraryExpansionDiscoveryProviderResult(
                    ProviderName,
                    LibraryExpansionDiscoveryProviderStatus.Success,
                    parsed,
                    null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception filter lets cancellation reach the caller, while any other error is
            // logged and reported as Failed with its message.
            _logger.LogWarning(ex, "Ollama library expansion discovery request failed");
            return new LibraryExpansionDiscoveryProviderResult(
                ProviderName,
                LibraryExpansionDiscoveryProviderStatus.Failed,
                null,
                ex.Message);
        }
    }

    private sealed class OllamaGenerateResponse
    {
        [JsonPropertyName("response")]
        public string? Response { get; set; }
    }
}
