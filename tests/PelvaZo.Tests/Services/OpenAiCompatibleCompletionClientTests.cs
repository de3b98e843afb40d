/*
 * Tests the connection check against an OpenAI-compatible endpoint through a recording handler.
 * SendAsync posts one structured request with a fixed prompt and JSON schema and sorts the reply
 * into a result kind. A good reply reports its content and the model that actually answered.
 * Failures are classified by HTTP status, body format, missing choices or a refusal.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using PelvaZo.Domain.Models;
using PelvaZo.Services.OpenAiCompatible;
using PelvaZo.Tests.Client;

namespace PelvaZo.Tests.Services;

/// <summary>The settings' connection test of an OpenAI-compatible endpoint.</summary>
public class OpenAiCompatibleCompletionClientTests
{
    /// <summary>
    /// The reply schema requires a single "summary" string, and it is sent as a json_schema
    /// response format.
    /// </summary>
    private const string Schema = """{"type":"object","properties":{"summary":{"type":"string"}},"required":["summary"]}""";

    /// <summary>
    /// Each call builds a fresh HttpClient over the recording handler and defaults the API key to
    /// "k". The other arguments are fixed for every case.
    /// </summary>
    private static Task<OpenAiCompatibleCompletionResult> SendAsync(RecordingHandler handler, UserPreferences prefs, string? key = "k") =>
        OpenAiCompatibleCompletionClient.SendAsync(new HttpClient(handler), prefs, key, "ping", 40, "probe", Schema, NullLogger.Instance, default);

    [Fact]
    public async Task Structured_reply_from_openrouter_is_a_success_with_the_routed_model()
    {
        var handler = new RecordingHandler(_ => RecordingHandler.Json(new
        {
            id = "r1",
            model = "vendor/small",
            choices = new[] { new { message = new { content = """{"summary":"ok"}""" }, finish_reason = "stop" } },
        }));
        var prefs = new UserPreferences
        {
            OpenAiCompatibleBaseUrl = "https://openrouter.ai/api/v1/",
            OpenAiCompatibleModel = "openrouter/free",
            OpenAiCompatibleDenyDataCollection = true,
        };

        var result = await SendAsync(handler, prefs);

        Assert.Equal(OpenAiCompatibleCompletionKind.Success, result.Kind);
        Assert.Equal("""{"summary":"ok"}""", result.Content);
        // RoutedModel is taken from the reply's model field, which differs from the requested
        // "openrouter/free".
        Assert.Equal("vendor/small", result.RoutedModel);
        var (_, path, body) = Assert.Single(handler.Requests);
        // "chat/completions" is appended to the base URL's path. The trailing slash on the base
        // keeps "/api/v1" in front of it.
        Assert.Equal("/api/v1/chat/completions", path);
        Assert.Contains("\"json_schema\"", body);
        // OpenAiCompatibleDenyDataCollection set to true appears in the body as a data_collection
        // value of "deny".
        Assert.Contains("\"data_collection\":\"deny\"", body);
    }

    [Fact]
    public async Task Failures_are_sorted_by_what_the_endpoint_answered()
    {
        // The handlers answer every request themselves, so nothing has to listen at this address.
        var prefs = new UserPreferences { OpenAiCompatibleBaseUrl = "http://127.0.0.1:1234/v1" };

        // Four replies map to four kinds: 429 is RateLimited, a non-JSON 200 body is InvalidJson,
        // an empty choices array is SchemaMismatch, and null content with a refusal is Refused.
        var limited = await SendAsync(new RecordingHandler(_ => new HttpResponseMessage(HttpStatusCode.TooManyRequests)), prefs);
        var notJson = await SendAsync(new RecordingHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>") }), prefs);
        var noChoice = await SendAsync(new RecordingHandler(_ => RecordingHandler.Json(new { choices = Array.Empty<object>() })), prefs);
        var refused = await SendAsync(new RecordingHandler(_ => RecordingHandler.Json(new
        {
            choices = new[] { new { message = new { content = (string?)null, refusal = "no" } } },
        })), prefs);

        Assert.Equal(OpenAiCompatibleCompletionKind.RateLimited, limited.Kind);
        Assert.Equal(OpenAiCompatibleCompletionKind.InvalidJson, notJson.Kind);
        Assert.Equal(OpenAiCompatibleCompletionKind.SchemaMismatch, noChoice.Kind);
        Assert.Equal(OpenAiCompatibleCompletionKind.Refused, refused.Kind);
    }
}
