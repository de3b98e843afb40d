/*
 * Builds one chat completion request with a strict JSON schema, posts it and maps the reply to an
 * OpenAiCompatibleCompletionKind plus whatever routing details the reply carries. SendAsync reads
 * the model, base URL, profile and data-collection flag from the preferences that
 * LoadPreferencesAsync supplies. Transport, HTTP status, JSON parsing, reply shape, refusal and
 * content are checked in that order, and the first one that fails decides the kind. Only a Success
 * result carries the reply text as content.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.OpenAiCompatible;

/// <summary>
/// Sends one chat completion to an OpenAI-compatible endpoint (a local server, OpenRouter or any
/// other service speaking that API) and sorts the outcome into an
/// <see cref="OpenAiCompatibleCompletionKind"/>.
/// </summary>
public static class OpenAiCompatibleCompletionClient
{
    /// <summary>
    /// The "openrouter" profile, or "auto" with a base URL on openrouter.ai; OpenRouter takes
    /// provider routing options the other endpoints don't.
    /// </summary>
    public static bool IsOpenRouter(UserPreferences preferences) =>
        string.Equals(preferences.OpenAiCompatibleProfile, "openrouter", StringComparison.OrdinalIgnoreCase)
        || string.Equals(preferences.OpenAiCompatibleProfile ?? "auto", "auto", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(preferences.OpenAiCompatibleBaseUrl, UriKind.Absolute, out var uri)
            && uri.Host.EndsWith("openrouter.ai", StringComparison.OrdinalIgnoreCase);

    /// <summary>The first preferences row by Id, or the defaults when there is none.</summary>
    public static async Task<UserPreferences> LoadPreferencesAsync(
        IDbContextFactory<PelvaZoDbContext> contextFactory, CancellationToken ct)
    {
        await using var ctx = await contextFactory.CreateDbContextAsync(ct);
        // AsNoTracking because the row is only read; with no row, a new UserPreferences supplies
        // its defaults.
        return await ctx.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(ct)
            ?? new UserPreferences();
    }

    /// <summary>
    /// Asks for a reply that follows <paramref name="schema"/> (a JSON schema, sent strict). An
    /// empty key sends no Authorization header, since a local server may need none.
    /// </summary>
    public static async Task<OpenAiCompatibleCompletionResult> SendAsync(
        HttpClient client,
        UserPreferences preferences,
        string? apiKey,
        string prompt,
        int maxTokens,
        string schemaName,
        string schema,
        ILogger logger,
        CancellationToken ct)
    {
        // The schema string is parsed here, so a schema that isn't valid JSON throws JsonException
        // before any request is sent.
        var body = new JsonObject
        {
            ["model"] = preferences.OpenAiCompatibleModel,
            ["max_tokens"] = maxTokens,
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = prompt }),
            ["response_format"] = new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject
                {
                    ["name"] = schemaName,
                    ["strict"] = true,
                    ["schema"] = JsonNode.Parse(schema),
                },
            },
        };
        // The data_collection deny option is added only when IsOpenRouter holds and the user asked
        // for it.
        if (IsOpenRouter(preferences) && preferences.OpenAiCompatibleDenyDataCollection)
            body["provider"] = new JsonObject { ["data_collection"] = "deny" };

        var url = (preferences.OpenAiCompatibleBaseUrl ?? string.Empty).TrimEnd('/') + "/chat/completions";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrWhiteSpace(apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException becomes a result; cancellation, including an HttpClient
            // timeout, propagates to the caller.
            response = await client.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning(ex, "OpenAI-compatible endpoint {Url} unreachable", url);
            return new(OpenAiCompatibleCompletionKind.CapabilityUnavailable, Message: "Endpoint unreachable: " + ex.Message);
        }

        using (response)
        {
            // The body is read before the status checks so that a failed reply keeps its text in
            // UnparsedContent.
            var text = await response.Content.ReadAsStringAsync(ct);
            // 429 is tested first because it is also a non-success status and would otherwise be
            // reported as ProviderFailure.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return new(OpenAiCompatibleCompletionKind.RateLimited, Message: "Rate limited by the endpoint.");
            if (!response.IsSuccessStatusCode)
                return new(OpenAiCompatibleCompletionKind.ProviderFailure,
                    Message: $"Test failed: HTTP {(int)response.StatusCode}.", UnparsedContent: text);

            JsonNode? root;
            try
            {
                // Empty or malformed text throws JsonException; a literal null parses to a null
                // root, which the shape check below reports as SchemaMismatch.
                root = JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                return new(OpenAiCompatibleCompletionKind.InvalidJson, Message: "The endpoint did not return JSON.", UnparsedContent: text);
            }

            // The reply needs a non-empty choices array whose first entry holds a message object;
            // only the first choice is read.
            if (root?["choices"] is not JsonArray { Count: > 0 } choices || choices[0]?["message"] is not JsonObject message)
                return new(OpenAiCompatibleCompletionKind.SchemaMismatch, Message: "The reply has no chat message.", UnparsedContent: text);

            // Routing details are read before the content checks so the refusal and empty-content
            // results can carry them.
            var model = (string?)root["model"];
            var provider = (string?)root["provider"];
            var id = (string?)root["id"];
            var finish = (string?)choices[0]?["finish_reason"];
            var tokens = (int?)root["usage"]?["total_tokens"];
            // A non-empty refusal wins over any content the message also has.
            if ((string?)message["refusal"] is { Length: > 0 } refusal)
                return new(OpenAiCompatibleCompletionKind.Refused, Message: refusal, RoutedModel: model, RoutedProvider: provider, RequestId: id);
            // Missing or JSON null content is EmptyContent; content that is present but not a
            // string, such as an array, is NonTextContent.
            if (message["content"] is not JsonValue contentValue || !contentValue.TryGetValue<string>(out var content))
                return message["content"] is null
                    ? new(OpenAiCompatibleCompletionKind.EmptyContent, Message: "The model returned no text.", RoutedModel: model, FinishReason: finish)
                    : new(OpenAiCompatibleCompletionKind.NonTextContent, Message: "The model returned no plain text.", RoutedModel: model, FinishReason: finish);
            // finish_reason "length" marks a reply cut off at the token limit, so an empty reply
            // with it sets IsTokenLimitExhausted and callers can tell it apart from a model that
            // returned nothing.
            if (string.IsNullOrWhiteSpace(content))
                return new(OpenAiCompatibleCompletionKind.EmptyContent, Message: "The model returned no text.", RoutedModel: model,
                    FinishReason: finish, IsTokenLimitExhausted: finish == "length");

            // The content is returned as text; whether it matches the schema is not checked here.
            return new(OpenAiCompatibleCompletionKind.Success, content, RoutedModel: model, RoutedProvider: provider,
                RequestId: id, FinishReason: finish, TokensUsed: tokens, IsTokenLimitExhausted: finish == "length");
        }
    }
}
