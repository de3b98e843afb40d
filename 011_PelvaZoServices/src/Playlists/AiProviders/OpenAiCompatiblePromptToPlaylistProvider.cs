/*
 * Interprets a playlist prompt through an OpenAI-compatible endpoint using the shared
 * OpenAiCompatibleCompletionClient helpers. Those helpers load the stored preferences, detect
 * OpenRouter, and send the prompt along with a named JSON schema. A completion kind other than
 * Success becomes Failed with the helper's message, and content the prompt builder cannot parse
 * becomes NoInterpretation. Unlike the other providers, an unexpected exception is logged but
 * reported with a fixed message instead of its own text.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.OpenAiCompatible;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed class OpenAiCompatiblePromptToPlaylistProvider : IPromptToPlaylistProvider
{
    /// <summary>
    /// Name under which the API key is looked up. Unlike the Gemini provider, no blank-key check
    /// stops the request here.
    /// </summary>
    private const string CredentialResource = "PelvaZo:OpenAiCompatibleApiKey";
    private const string DefaultModel = "gpt-4o-mini";
    private const string DefaultBaseUrl = "http://localhost:1234/v1";
    private readonly IApiCredentialProvider _credentials;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly ILogger<OpenAiCompatiblePromptToPlaylistProvider> _logger;

    public string ProviderName => "openai-compatible";

    public OpenAiCompatiblePromptToPlaylistProvider(
        IApiCredentialProvider credentials,
        IHttpClientFactory httpClientFactory,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        ILogger<OpenAiCompatiblePromptToPlaylistProvider> logger)
    {
        _credentials = credentials;
        _httpClientFactory = httpClientFactory;
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public async Task<PromptToPlaylistProviderResult> InterpretAsync(AiPromptToPlaylistRequest request, CancellationToken cancellationToken = default)
    {
        // Preferences are loaded outside the try block, so a failure here propagates to the
        // caller.
        var prefs = await OpenAiCompatibleCompletionClient.LoadPreferencesAsync(_contextFactory, cancellationToken);
        // The key is passed on as returned, even when null or blank.
        var apiKey = _credentials.GetCredential(CredentialResource);
        var client = _httpClientFactory.CreateClient("OpenAiCompatible");

        try
        {
            // The OpenRouter check sets the builder's strictOutput argument: true for OpenRouter
            // preferences, false otherwise.
            var jsonIssue = OpenAiCompatibleCompletionClient.IsOpenRouter(prefs);
            // Sends the prompt with a 1200-token cap, the same cap the Gemini API provider uses,
            // together with the playlist response schema under the name
            // prompt_to_playlist_response.
            var result = await OpenAiCompatibleCompletionClient.SendAsync(
                client,
                prefs,
                apiKey,
                PromptToPlaylistPromptBuilder.Build(request, jsonIssue),
                maxTokens: 1200,
                schemaName: "prompt_to_playlist_response",
                schema: OpenAiCompatibleSchemas.PromptToPlaylist,
                logger: _logger,
                ct: cancellationToken);

            // Any kind other than Success maps to Failed, and the helper's message is passed
            // through to the caller.
            if (result.Kind != OpenAiCompatibleCompletionKind.Success)
            {
                return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, result.Message);
            }

            // Content that came back successfully can still fail parsing, and that case is
            // reported as NoInterpretation rather than Failed.
            var parsed = PromptToPlaylistPromptBuilder.Parse(result.Content);
            return parsed is null
                ? new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.NoInterpretation, null,
                    "Provider returned a playlist interpretation that failed validation.")
                : new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Success, parsed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception's details appear only in this log entry. The caller sees a generic
            // message, and cancellation still propagates because of the filter.
            _logger.LogWarning(ex, "OpenAI-compatible prompt-to-playlist failed");
            return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null,
                "Prompt-to-playlist failed while processing the provider response.");
        }
    }
}
