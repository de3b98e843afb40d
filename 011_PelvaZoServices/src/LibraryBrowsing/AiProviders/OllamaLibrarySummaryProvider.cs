/*
 * Asks a local Ollama server for a summary. It reads the server address and model from the first
 * preferences row, builds a prompt that confines the model to the given facts, and posts it as a
 * single non-streaming generate request. The reply's text is classified as Success or NoSummary.
 * HTTP and parse errors become Failed, while cancellation is left to propagate so the summary
 * service can tell a timeout from a caller's cancel.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;

namespace PelvaZo.Services.LibraryBrowsing.AiProviders;

/// <summary>
/// Asks the Ollama server and model set in the AI preferences (the first UserPreferences row) for a
/// short summary written only from the library facts it is given.
/// </summary>
public sealed class OllamaLibrarySummaryProvider(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IHttpClientFactory httpClientFactory,
    ILogger<OllamaLibrarySummaryProvider> logger) : ILibrarySummaryProvider
{
    /// <summary>What the model answers when the facts say too little for a summary.</summary>
    private const string NoSummaryAnswer = "NO_SUMMARY";

    /// <summary>
    /// The summary service finds this provider by comparing this name to the preferences, ignoring
    /// case.
    /// </summary>
    public string ProviderName => "ollama";

    public async Task<LibrarySummaryProviderResult> GenerateAsync(
        LibrarySummaryRequest request, CancellationToken cancellationToken = default)
    {
        string baseUrl;
        string? model;
        // The context is disposed before the HTTP call, so no database connection is held during
        // the slow request.
        await using (var context = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            var prefs = await context.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
            // Trailing slashes are trimmed so that appending "/api/generate" yields a single
            // slash. A missing preferences row or base URL falls back to the default server.
            baseUrl = prefs?.OllamaBaseUrl?.TrimEnd('/') ?? "http://localhost:11434";
            // The model comes from the metadata-suggestion setting. A blank one returns
            // Unavailable before any request is sent.
            model = prefs?.OllamaMetadataSuggestionModel?.Trim();
        }
        if (string.IsNullOrWhiteSpace(model))
            return new(ProviderName, LibrarySummaryProviderStatus.Unavailable, Message: "No Ollama model configured.");

        var prompt = new StringBuilder()
            .AppendLine($"Write a summary of two or three sentences about the {request.SubjectType} \"{request.SubjectName}\" for the details page of a personal music library.")
            .AppendLine("Use only the facts below; add no outside knowledge, no lists and no headings.")
            .AppendLine($"If the facts are too few for a useful summary, answer exactly {NoSummaryAnswer}.")
            .AppendLine("Facts:");
        foreach (var fact in request.Facts)
            prompt.AppendLine($"- {fact}");
        var payload = JsonSerializer.Serialize(new { model, prompt = prompt.ToString(), stream = false, options = new { temperature = 0.3 } });
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/generate")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };

        try
        {
            using var response = await httpClientFactory.CreateClient("Ollama").SendAsync(httpRequest, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Ollama library summary request failed with HTTP {Status}", response.StatusCode);
                // A non-success status is reported with its numeric code, for example "Ollama
                // returned HTTP 404."
                return new(ProviderName, LibrarySummaryProviderStatus.Failed, Message: $"Ollama returned HTTP {(int)response.StatusCode}.");
            }
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A body without a "response" value yields null and is treated as NoSummary.
            var text = JsonSerializer.Deserialize<OllamaGenerateResponse>(body)?.Response?.Trim();
            // The marker counts anywhere in the reply and is matched case-sensitively, so prose
            // that contains NO_SUMMARY is still treated as no summary.
            return string.IsNullOrEmpty(text) || text.Contains(NoSummaryAnswer, StringComparison.Ordinal)
                ? new(ProviderName, LibrarySummaryProviderStatus.NoSummary, Message: $"Ollama model '{model}' found too little to summarize.")
                : new(ProviderName, LibrarySummaryProviderStatus.Success, text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Ollama library summary request failed");
            return new(ProviderName, LibrarySummaryProviderStatus.Failed, Message: ex.Message);
        }
    }

    /// <summary>
    /// Only the "response" field is mapped; all other fields in the reply are ignored.
    /// </summary>
    private sealed class OllamaGenerateResponse
    {
        [JsonPropertyName("response")]
        public string? Response { get; set; }
    }
}
