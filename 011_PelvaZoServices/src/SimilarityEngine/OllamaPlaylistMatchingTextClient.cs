using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Sends the playlist-matching prompts to the Ollama server and model of the first
/// UserPreferences row (OllamaBaseUrl, or the local default address), the provider the AI
/// preferences name. Another provider, a blank model or a failed call throws, as the interface
/// asks; PlaylistMatchingAiService then stops asking for this run.
/// </summary>
public sealed class OllamaPlaylistMatchingTextClient(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IHttpClientFactory httpClientFactory) : IPlaylistMatchingTextClient
{
    public async Task<string> CompleteAsync(string prompt, bool review, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
        var provider = prefs?.SemanticTagProvider?.Trim() ?? "none";
        if (!provider.Equals("ollama", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"The AI provider '{provider}' does not support playlist matching.");
        var baseUrl = prefs?.OllamaBaseUrl?.TrimEnd('/') ?? "http://localhost:11434";
        var model = prefs?.OllamaMetadataSuggestionModel?.Trim();
        if (string.IsNullOrWhiteSpace(model))
            throw new InvalidOperationException("No Ollama model configured.");

        // One model serves both roles (style classification and the final review).
        var payload = JsonSerializer.Serialize(new { model, prompt, stream = false, options = new { temperature = 0.2 } });
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/generate")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        using var response = await httpClientFactory.CreateClient("Ollama").SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<OllamaGenerateResponse>(body)?.Response ?? string.Empty;
    }

    private sealed class OllamaGenerateResponse
    {
        [JsonPropertyName("response")]
        public string? Response { get; set; }
    }
}
