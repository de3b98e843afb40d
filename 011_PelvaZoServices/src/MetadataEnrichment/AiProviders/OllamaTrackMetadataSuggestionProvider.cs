/*
 * Asks an Ollama server for a track metadata suggestion and turns the outcome into a provider
 * result status. GenerateAsync first reads the lowest-Id user preferences row to get the base URL,
 * model and timeout, and returns NotConfigured when no model is set. It then posts a non-streaming
 * generate request whose prompt comes from TrackMetadataSuggestionPrompt.Build, and passes the
 * reply's "response" text to TrackMetadataSuggestionPrompt.Parse. Non-success HTTP codes and
 * caught exceptions give Failed, a null parse gives Invalid, and a parsed suggestion gives
 * Success.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.MetadataEnrichment.AiProviders;

public sealed class OllamaTrackMetadataSuggestionProvider : ITrackMetadataSuggestionProvider
{
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<OllamaTrackMetadataSuggestionProvider> _logger;

    public string ProviderName => "ollama";

    public OllamaTrackMetadataSuggestionProvider(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IHttpClientFactory httpClientFactory,
        ILogger<OllamaTrackMetadataSuggestionProvider> logger)
    {
        _contextFactory = contextFactory;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<TrackMetadataSuggestionProviderResult> GenerateAsync(
        AiMetadataSuggestionRequest request,
        CancellationToken cancellationToken = default)
    {
        // The context lives only for this call, and preferences are read without tracking because
        // nothing is saved.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Ordering by Id makes the chosen row deterministic when several exist; when none exist,
        // the defaults below apply.
        var preferences = await context.UserPreferences.AsNoTracking()
            .OrderBy(p => p.Id)
            .FirstOrDefaultAsync(cancellationToken);

        var baseUrl = preferences?.OllamaBaseUrl?.TrimEnd('/') ?? "http://localhost:11434";
        var model = preferences?.OllamaMetadataSuggestionModel?.Trim();
        // The deadline reuses the AiSummaryTimeoutSeconds preference and falls back to 30 seconds
        // when there are no preferences.
        var timeoutSeconds = preferences?.AiSummaryTimeoutSeconds ?? 30;

        // This check runs before any HTTP work, and a whitespace-only model counts as missing.
        if (string.IsNullOrWhiteSpace(model))
        {
            return new TrackMetadataSuggestionProviderResult(
                ProviderName,
                TrackMetadataSuggestionProviderStatus.NotConfigured,
                null,
                "No Ollama metadata model configured.");
        }

        var client = _httpClientFactory.CreateClient("Ollama");
        var ollamaRequest = new
        {
            model,
            prompt = TrackMetadataSuggestionPrompt.Build(request),
            stream = false,
            options = new { temperature = 0.2 }
        };

        var json = JsonSerializer.Serialize(ollamaRequest);
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/generate");
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

        // A timeout or caller cancellation raises OperationCanceledException. The catch filter
        // lets the caller's cancellation reach the caller; a timeout returns Failed.
        var timeoutCts = cancellationToken;
        CancellationTokenSource? linkedCts = null;
        // A zero or negative timeout skips the linked source, so only the caller's token applies
        // and no extra deadline is added.
        if (timeoutSeconds > 0)
        {
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linkedCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            timeoutCts = linkedCts.Token;
        }

        string? rawResponseText = null;

        try
        {
            var response = await client.SendAsync(httpRequest, timeoutCts);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Ollama metadata suggestion request failed with HTTP {Status}", response.StatusCode);
                return new TrackMetadataSuggestionProviderResult(
                    ProviderName,
                    TrackMetadataSuggestionProviderStatus.Failed,
                    null,
                    $"Ollama returned HTTP {(int)response.StatusCode}.");
            }

            // Reading the body uses only the caller's token, so the configured timeout does not
            // bound this read.
            var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
            var ollamaResponse = JsonSerializer.Deserialize<OllamaGenerateResponse>(responseJson);
            var rawText = ollamaResponse?.Response;
            rawResponseText = rawText;
            // A missing or null "response" field reaches Parse as an empty string rather than
            // null.
            var suggestion = TrackMetadataSuggestionPrompt.Parse(rawText ?? string.Empty);

            if (suggestion is null)
            {
                _logger.LogWarning("Ollama parse returned null. Raw LLM text: {RawText}", rawText);
                return new TrackMetadataSuggestionProviderResult(
                    ProviderName,
                    TrackMetadataSuggestionProviderStatus.Invalid,
                    null,
                    $"Ollama model '{model}' returned an invalid metadata suggestion response.");
            }

            return new TrackMetadataSuggestionProviderResult(
                ProviderName,
                TrackMetadataSuggestionProviderStatus.Success,
                suggestion);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // rawResponseText is set only after deserialization succeeds, so it is non-null when
            // Parse or a later step threw.
            if (rawResponseText is not null)
            {
                _logger.LogWarning("Ollama parse threw. Raw LLM text: {RawText}", rawResponseText);
            }
            _logger.LogWarning(ex, "Ollama metadata suggestion request failed");
            return new TrackMetadataSuggestionProviderResult(
                ProviderName,
                TrackMetadataSuggestionProviderStatus.Failed,
                null,
                ex.Message);
        }
        finally
        {
            // This runs on every return and exception path, which releases the linked source's
            // registration on the caller's token.
            linkedCts?.Dispose();
        }
    }

    /// <summary>
    /// Only the "response" property is mapped, and the deserializer ignores the other fields in
    /// Ollama's reply.
    /// </summary>
    private sealed class OllamaGenerateResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("response")]
        public string? Response { get; set; }
    }
}
