/*
 * Runs the settings page's connection tests for metadata services, AI providers and command-line
 * tools, and manages tag normalization mappings. It also reports warmup progress, audio output
 * devices and the Spotify connection state. Each HTTP test takes its key from the bound field
 * first and from stored credentials second. It sends one small request through a named client from
 * the HttpClient factory and writes a short status string into the matching *TestResult property
 * instead of throwing. Tag normalization commands call the normalization service, then rebuild the
 * mapping and suggestion collections and re-select the earlier item. Warmup callbacks are sent
 * through the WPF dispatcher before they touch bound properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using PelvaZo.Domain.Models;
using Microsoft.Extensions.Logging;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using PelvaZo.Services.Connectivity;
using PelvaZo.Services.OpenAiCompatible;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel
{
    /// <summary>
    /// The toolkit generates a TestLastFmCommand from this method, without the Async suffix. The
    /// command passes a CancellationToken through to the request.
    /// </summary>
    [RelayCommand]
    private async Task TestLastFmAsync(CancellationToken ct = default)
    {
        // A typed key wins only if it has visible characters. A blank or whitespace-only field
        // falls back to the key stored under LastFmResource.
        var key = !string.IsNullOrWhiteSpace(LastFmApiKey)
            ? LastFmApiKey
            : _credentials.GetCredential(LastFmResource);
        if (string.IsNullOrEmpty(key))
        {
            LastFmTestResult = "No API key configured.";
            return;
        }

        LastFmTestResult = "Testing...";
        try
        {
            var client = _httpClientFactory.CreateClient("LastFm");
            // The URI is relative, so it resolves against the base address of the "LastFm" named
            // client. limit=1 keeps the probe response as small as the API allows.
            var resp = await client.GetAsync(
                $"?method=chart.gettoptracks&api_key={key}&format=json&limit=1", ct);
            // Any non-2xx status becomes a failure message with the numeric code. For example, a
            // 403 shows "Failed: HTTP 403". Only a 2xx status counts as connected.
            LastFmTestResult = resp.IsSuccessStatusCode ? "Connected successfully." : $"Failed: HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            // This catch has no filter, so a cancelled request also ends here and shows the
            // cancellation message as an error.
            LastFmTestResult = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task TestGeniusAsync(CancellationToken ct = default)
    {
        var token = !string.IsNullOrWhiteSpace(GeniusToken)
            ? GeniusToken
            : _credentials.GetCredential(GeniusResource);
        if (string.IsNullOrEmpty(token))
        {
            GeniusTestResult = "No token configured.";
            return;
        }

        GeniusTestResult = "Testing...";
        try
        {
            // The bearer token is set on each request rather than on the named client, so the test
            // can use a token that is typed but not yet saved.
            var client = _httpClientFactory.CreateClient("Genius");
            using var req = new HttpRequestMessage(HttpMethod.Get, "search?q=test");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await client.SendAsync(req, ct);
            GeniusTestResult = resp.IsSuccessStatusCode ? "Connected successfully." : $"Failed: HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            GeniusTestResult = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task TestDiscogsAsync(CancellationToken ct = default)
    {
        var token = !string.IsNullOrWhiteSpace(DiscogsToken)
            ? DiscogsToken
            : _credentials.GetCredential(DiscogsResource);
        if (string.IsNullOrEmpty(token))
        {
            DiscogsTestResult = "No token configured.";
            return;
        }

        DiscogsTestResult = "Testing...";
        try
        {
            var client = _httpClientFactory.CreateClient("Discogs");
            using var req = new HttpRequestMessage(HttpMethod.Get, "database/search?q=test&type=release&per_page=1");
            // Discogs uses its own authorization scheme, so the header is added as raw text
            // instead of as an AuthenticationHeaderValue. If Add cannot parse the value, it
            // throws, and the catch below reports that as an error.
            req.Headers.Add("Authorization", $"Discogs token={token}");
            var resp = await client.SendAsync(req, ct);
            DiscogsTestResult = resp.IsSuccessStatusCode ? "Connected successfully." : $"Failed: HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            DiscogsTestResult = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task TestAcoustIdAsync(CancellationToken ct = default)
    {
        var key = !string.IsNullOrWhiteSpace(AcoustIdApiKey)
            ? AcoustIdApiKey
            : _credentials.GetCredential(AcoustIdResource);
        if (string.IsNullOrEmpty(key))
        {
            AcoustIdTestResult = "No API key configured.";
            return;
        }

        AcoustIdTestResult = "Testing...";
        try
        {
            var client = _httpClientFactory.CreateClient("AcoustId");
            // The key is escaped before it goes into the query string. The duration and
            // fingerprint are placeholder values, and only the HTTP status is checked, so the
            // service's status for such a lookup decides the result.
            var resp = await client.GetAsync(
                $"lookup?client={Uri.EscapeDataString(key)}&duration=1&fingerprint=test&meta=recordings",
                ct);
            AcoustIdTestResult = resp.IsSuccessStatusCode ? "Connected successfully." : $"Failed: HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            AcoustIdTestResult = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task TestTheAudioDbAsync(CancellationToken ct = default)
    {
        var key = !string.IsNullOrWhiteSpace(TheAudioDbApiKey)
            ? TheAudioDbApiKey
            : _credentials.GetCredential(TheAudioDbResource);
        if (string.IsNullOrEmpty(key))
        {
            TheAudioDbTestResult = "No API key configured.";
            return;
        }

        TheAudioDbTestResult = "Testing...";
        try
        {
            var client = _httpClientFactory.CreateClient("TheAudioDb");
            // Here the key is a path segment. Escaping it keeps characters such as '/' from
            // changing which path is requested.
            var resp = await client.GetAsync(
                $"{Uri.EscapeDataString(key)}/searchtrack.php?s=Coldplay&t=Yellow", ct);
            TheAudioDbTestResult = resp.IsSuccessStatusCode ? "Connected successfully." : $"Failed: HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            TheAudioDbTestResult = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private void TriggerWarmup()
    {
        // The running flag and status are set before TriggerNow, so the page shows activity at
        // once. Later progress arrives through OnWarmupPairCompleted and OnWarmupCompleted.
        IsWarmupRunning = true;
        WarmupStatus = "Starting...";
        _warmupService.TriggerNow();
    }

    /// <summary>
    /// Makes sure a model name appears in the metadata model list without adding a second entry
    /// that differs only in case.
    /// </summary>
    private void EnsureOllamaMetadataModelVisible(string? modelName)
    {
        var normalized = modelName?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        // Matching ignores case. For example, with ["Llama3"] and the input " llama3 ", the
        // trimmed "llama3" matches the entry at index 0.
        var existing = AvailableOllamaMetadataModels.FirstOrDefault(model =>
            string.Equals(model, normalized, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // When only the casing differs, the entry is replaced at the same index, so the list
            // takes the caller's casing and keeps its order. In the example, index 0 becomes
            // "llama3".
            if (!string.Equals(existing, normalized, StringComparison.Ordinal))
            {
                var index = AvailableOllamaMetadataModels.IndexOf(existing);
                AvailableOllamaMetadataModels[index] = normalized;
            }
            return;
        }

        // A name with no match, such as "mistral", goes to the top of the list so it is visible at
        // once.
        AvailableOllamaMetadataModels.Insert(0, normalized);
    }

    [RelayCommand]
    private async Task RefreshTagNormalizationMappingsAsync(CancellationToken ct = default)
    {
        // The flag is cleared in finally, so a failed load still leaves the refresh indicator off.
        IsRefreshingTagMappings = true;
        try
        {
            var mappings = await _tagNormalizationService.GetMappingsAsync(ct);
            // A new collection replaces the old one. Each service record is copied into a bindable
            // item field by field.
            TagNormalizationMappings = new ObservableCollection<TagNormalizationMappingItem>(
                mappings.Select(mapping => new TagNormalizationMappingItem
                {
                    Id = mapping.Id,
                    TagType = mapping.TagType,
                    RawValue = mapping.RawValue,
                    CanonicalValue = mapping.CanonicalValue,
                    Provenance = mapping.Provenance,
                    IsBuiltIn = mapping.IsBuiltIn,
                    ImpactedRowCount = mapping.ImpactedRowCount,
                }));

            // The old selection belongs to the collection just replaced, so it is looked up again
            // by Id. If that mapping is gone, the lookup gives null.
            if (SelectedTagNormalizationMapping is not null)
            {
                SelectedTagNormalizationMapping = TagNormalizationMappings.FirstOrDefault(x => x.Id == SelectedTagNormalizationMapping.Id);
            }

            // When nothing is selected after the lookup, the first mapping is selected. An empty
            // list leaves the selection null.
            if (SelectedTagNormalizationMapping is null && TagNormalizationMappings.Count > 0)
            {
                SelectedTagNormalizationMapping = TagNormalizationMappings[0];
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load tag normalization mappings");
            // On failure the previous collection and selection stay in place, and only the status
            // shows the error.
            TagNormalizationStatus = "Error loading mappings: " + ex.Message;
        }
        finally
        {
            IsRefreshingTagMappings = false;
        }
    }

    /// <summary>
    /// Queries the usage service for seven provider keys in turn and formats each result into its
    /// own summary property. There is no catch here, so a failure for one provider stops the later
    /// updates and passes the exception to the caller.
    /// </summary>
    private async Task RefreshAiUsageSummariesAsync(CancellationToken ct = default)
    {
        (int used, int cap, string label) = await _capService.GetUsageAsync("anthropic", ct);
        AiUsageSummaryAnthropicApi = FormatProviderUsage(used, cap, label);
        (used, cap, label) = await _capService.GetUsageAsync("anthropic-cli", ct);
        AiUsageSummaryAnthropicCli = FormatProviderUsage(used, cap, label);
        (used, cap, label) = await _capService.GetUsageAsync("copilot-cli", ct);
        AiUsageSummaryCopilotCli = FormatProviderUsage(used, cap, label);
        (used, cap, label) = await _capService.GetUsageAsync("ollama", ct);
        AiUsageSummaryOllama = FormatProviderUsage(used, cap, label);
        (used, cap, label) = await _capService.GetUsageAsync("gemini", ct);
        AiUsageSummaryGeminiApi = FormatProviderUsage(used, cap, label);
        (used, cap, label) = await _capService.GetUsageAsync("gemini-cli", ct);
        AiUsageSummaryGeminiCli = FormatProviderUsage(used, cap, label);
        (used, cap, label) = await _capService.GetUsageAsync("openai-compatible", ct);
        AiUsageSummaryOpenAiCompatible = FormatProviderUsage(used, cap, label);
    }

    [RelayCommand]
    private async Task RefreshTagNormalizationSuggestionsAsync(CancellationToken ct = default)
    {
        IsRefreshingTagSuggestions = true;
        try
        {
            // Suggestions are fetched only for the tag type currently selected in the editor.
            var suggestions = await _tagNormalizationService.GetSuggestedMappingsAsync(SelectedNormalizationTagType, ct);
            TagNormalizationSuggestions = new ObservableCollection<TagNormalizationSuggestionItem>(
                suggestions.Select(suggestion => new TagNormalizationSuggestionItem
                {
                    TagType = suggestion.TagType,
                    RawValue = suggestion.RawValue,
                    CanonicalValue = suggestion.CanonicalValue,
                    SimilarityScore = suggestion.SimilarityScore,
                    RawValueCount = suggestion.RawValueCount,
                    CanonicalValueCount = suggestion.CanonicalValueCount,
                    Basis = suggestion.Basis,
                }));

            // Suggestion items have no Id, so the previous selection is found again by tag type,
            // raw value and canonical value, all compared without case.
            if (SelectedTagNormalizationSuggestion is not null)
            {
                SelectedTagNormalizationSuggestion = TagNormalizationSuggestions.FirstOrDefault(x =>
                    string.Equals(x.TagType, SelectedTagNormalizationSuggestion.TagType, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.RawValue, SelectedTagNormalizationSuggestion.RawValue, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.CanonicalValue, SelectedTagNormalizationSuggestion.CanonicalValue, StringComparison.OrdinalIgnoreCase));
            }

            if (SelectedTagNormalizationSuggestion is null && TagNormalizationSuggestions.Count > 0)
            {
                SelectedTagNormalizationSuggestion = TagNormalizationSuggestions[0];
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load tag normalization suggestions");
            TagNormalizationStatus = "Error loading semantic suggestions: " + ex.Message;
        }
        finally
        {
            IsRefreshingTagSuggestions = false;
        }
    }

    [RelayCommand]
    private async Task SaveTagNormalizationMappingAsync(CancellationToken ct = default)
    {
        // The old status is cleared first, so a message from an earlier action does not stay on
        // screen while this save runs.
        TagNormalizationStatus = string.Empty;
        try
        {
            // Manually entered mappings are saved with the provenance "manual-review". Accepted
            // suggestions use "semantic-suggested" instead.
            var saved = await _tagNormalizationService.SaveMappingAsync(
                SelectedNormalizationTagType,
                NormalizationRawValue,
                NormalizationCanonicalValue,
                "manual-review",
                ct);

            // Both lists are reloaded, because a new mapping can change which raw values still
            // appear as suggestions.
            await RefreshTagNormalizationMappingsAsync(ct);
            await RefreshTagNormalizationSuggestionsAsync(ct);
            // After the reload, the new mapping is selected by Id, replacing the selection the
            // refresh chose. If the Id is not in the reloaded list, the selection becomes null.
            SelectedTagNormalizationMapping = TagNormalizationMappings.FirstOrDefault(x => x.Id == saved.Id);
            TagNormalizationStatus = $"Saved mapping for {saved.TagType}: {saved.RawValue} -> {saved.CanonicalValue}.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save tag normalization mapping");
            TagNormalizationStatus = "Error saving mapping: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task RemoveTagNormalizationMappingAsync(CancellationToken ct = default)
    {
        // Without a selected mapping there is nothing to delete, so the command only sets a hint.
        if (SelectedTagNormalizationMapping is null)
        {
            TagNormalizationStatus = "Select a custom mapping to remove.";
            return;
        }

        try
        {
            await _tagNormalizationService.DeleteMappingAsync(SelectedTagNormalizationMapping.Id, ct);
            // The status is built before the selection is cleared, because the message reads
            // RawValue from the selected item.
            TagNormalizationStatus = $"Removed mapping for {SelectedTagNormalizationMapping.RawValue}.";
            // With the selection cleared, the refresh selects the first remaining mapping, or
            // nothing if none are left.
            SelectedTagNormalizationMapping = null;
            await RefreshTagNormalizationMappingsAsync(ct);
            await RefreshTagNormalizationSuggestionsAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove tag normalization mapping");
            TagNormalizationStatus = "Error removing mapping: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ApplyTagNormalizationsToLibraryAsync(CancellationToken ct = default)
    {
        IsApplyingTagNormalization = true;
        TagNormalizationStatus = "Applying mapped normalizations...";
        try
        {
            // The service returns the number of stored tag rows it changed. The lists are then
            // reloaded so values such as ImpactedRowCount come from the updated library.
            var updatedRows = await _tagNormalizationService.ApplyMappingsToLibraryAsync(ct);
            await RefreshTagNormalizationMappingsAsync(ct);
            await RefreshTagNormalizationSuggestionsAsync(ct);
            // For example, 0 rows gives "No stored tag rows needed normalization.", and 12 rows
            // gives "Applied normalization to 12 stored tag row(s).".
            TagNormalizationStatus = updatedRows == 0
                ? "No stored tag rows needed normalization."
                : $"Applied normalization to {updatedRows} stored tag row(s).";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply tag normalization mappings");
            TagNormalizationStatus = "Error applying mappings: " + ex.Message;
        }
        finally
        {
            IsApplyingTagNormalization = false;
        }
    }

    [RelayCommand]
    private async Task SaveSelectedTagNormalizationSuggestionAsync(CancellationToken ct = default)
    {
        if (SelectedTagNormalizationSuggestion is null)
        {
            TagNormalizationStatus = "Select a suggested mapping to accept.";
            return;
        }

        TagNormalizationStatus = string.Empty;
        try
        {
            // The selected suggestion is copied to a local before any await. The values sent to
            // the service then stay fixed even if the property changes during the save or the
            // refreshes.
            var suggestion = SelectedTagNormalizationSuggestion;
            var saved = await _tagNormalizationService.SaveMappingAsync(
                suggestion.TagType,
                suggestion.RawValue,
                suggestion.CanonicalValue,
                "semantic-suggested",
                ct);

            await RefreshTagNormalizationMappingsAsync(ct);
            await RefreshTagNormalizationSuggestionsAsync(ct);
            // The accepted suggestion becomes a stored mapping, so the mapping list, not the
            // suggestion list, gets the new selection.
            SelectedTagNormalizationMapping = TagNormalizationMappings.FirstOrDefault(x => x.Id == saved.Id);
            TagNormalizationStatus = $"Accepted suggested mapping: {saved.RawValue} -> {saved.CanonicalValue}.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save suggested tag normalization mapping");
            TagNormalizationStatus = "Error accepting suggestion: " + ex.Message;
        }
    }

    // ── Anthropic Cloud ────────────────────────────────────────────────────

    [RelayCommand]
    private async Task TestAnthropicAsync(CancellationToken ct = default)
    {
        var key = !string.IsNullOrWhiteSpace(AnthropicApiKey)
            ? AnthropicApiKey
            : _credentials.GetCredential(AnthropicResource);

        // Unlike the metadata tests, this check also rejects a whitespace-only stored credential.
        if (string.IsNullOrWhiteSpace(key))
        {
            AnthropicTestResult = "No API key configured.";
            return;
        }

        AnthropicTestResult = "Testing...";
        try
        {
            var client = _httpClientFactory.CreateClient("Anthropic");
            // The leading '/' makes the path resolve from the root of the named client's base
            // address.
            using var req = new HttpRequestMessage(HttpMethod.Post, "/v1/messages");
            req.Headers.Add("x-api-key", key);
            // The request is a one-message call limited to a single output token, which keeps the
            // probe as small as possible.
            req.Content = new StringContent(
                "{\"model\":\"claude-haiku-4-5-20251001\",\"max_tokens\":1,\"messages\":[{\"role\":\"user\",\"content\":\"hi\"}]}",
                Encoding.UTF8, "application/json");
            var resp = await client.SendAsync(req, ct);
            // A 400 counts as connected along with any 2xx status. Every other status, such as
            // 401, shows "Failed: HTTP 401".
            AnthropicTestResult = resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.BadRequest
                ? "Connected successfully."
                : $"Failed: HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            AnthropicTestResult = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task TestAnthropicCliAsync(CancellationToken ct = default)
    {
        // AiOfflineException is the typed "intentionally not run" path; every other exception
        // means the binary is missing or the spawn failed and should surface as "not found".
        AnthropicCliTestResult = "Checking...";
        try
        {
            // Runs the tool directly, without the shell and without a window, and captures its
            // output so the version text can be shown.
            var psi = new ProcessStartInfo
            {
                FileName = "claude",
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            var result = await _cloudCliProcessRunner.RunAsync(psi, null, ct);
            // Exit code 0 shows the trimmed version output. Any other exit code gives the same
            // not-found text as a failed start.
            AnthropicCliTestResult = result.ExitCode == 0 ? "Found: " + result.Output.Trim() : "claude CLI not found on PATH.";
        }
        catch (AiOfflineException)
        {
            AnthropicCliTestResult = "Unavailable while offline.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AnthropicCliTestResult = "claude CLI not found on PATH.";
            _logger.LogDebug(ex, "claude CLI not available");
        }
    }

    [RelayCommand]
    private async Task TestCopilotCliAsync(CancellationToken ct = default)
    {
        CopilotCliTestResult = "Checking...";
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "copilot",
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            var result = await _cloudCliProcessRunner.RunAsync(psi, null, ct);
            // A non-zero exit gets the short message. Only the exception path below adds the
            // install hint.
            CopilotCliTestResult = result.ExitCode == 0 ? "Found: " + result.Output.Trim() : "copilot not found on PATH.";
        }
        catch (AiOfflineException)
        {
            CopilotCliTestResult = "Unavailable while offline.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CopilotCliTestResult = "copilot not found on PATH. Install via: winget install GitHub.Copilot";
            _logger.LogDebug(ex, "copilot CLI not available");
        }
    }

    // ── Google Gemini ─────────────────────────────────────────────────────

    [RelayCommand]
    private async Task TestGeminiAsync(CancellationToken ct = default)
    {
        var key = !string.IsNullOrWhiteSpace(GeminiApiKey)
            ? GeminiApiKey
            : _credentials.GetCredential(GeminiResource);

        if (string.IsNullOrWhiteSpace(key))
        {
            GeminiTestResult = "No API key configured.";
            return;
        }

        GeminiTestResult = "Testing...";
        try
        {
            var client = _httpClientFactory.CreateClient("Gemini");
            // If the model field is blank, a default model name is used. The chosen name goes into
            // the request path without escaping.
            var model = string.IsNullOrWhiteSpace(GeminiApiModel) ? "gemini-2.0-flash" : GeminiApiModel;
            var path = $"/v1beta/models/{model}:generateContent";
            using var req = new HttpRequestMessage(HttpMethod.Post, path);
            req.Headers.Add("x-goog-api-key", key);
            // maxOutputTokens is kept small, so a successful probe produces almost no output.
            req.Content = new StringContent(
                "{\"contents\":[{\"role\":\"user\",\"parts\":[{\"text\":\"Hello\"}]}],\"generationConfig\":{\"maxOutputTokens\":5}}",
                Encoding.UTF8, "application/json");
            var resp = await client.SendAsync(req, ct);
            // Unlike the Anthropic test, a 400 here counts as a failure. Only a 2xx status counts
            // as connected.
            GeminiTestResult = resp.IsSuccessStatusCode ? "Connected successfully." : $"Failed: HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            GeminiTestResult = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task TestGeminiCliAsync(CancellationToken ct = default)
    {
        // Runs `--version` to confirm the binary is reachable without making a generation request.
        GeminiCliTestResult = "Checking...";
        try
        {
            // This test goes through the Gemini CLI host rather than building a ProcessStartInfo
            // like the other CLI tests.
            var result = await _geminiCliHost.SendAsync(null, null, "--version", ct);
            GeminiCliTestResult = result.ExitCode == 0 ? "Found: " + result.Output.Trim() : "gemini CLI not found on PATH.";
        }
        catch (AiOfflineException)
        {
            GeminiCliTestResult = "Unavailable while offline.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            GeminiCliTestResult = "gemini CLI not found on PATH.";
            _logger.LogDebug(ex, "gemini CLI not available");
        }
    }

    // ── OpenAI-compatible ─────────────────────────────────────────────────

    [RelayCommand]
    private void UseOpenRouterFreeRouter()
    {
        // Fills in a preset base URL, model and profile but leaves the API key as it is. The old
        // test result is cleared, because it described the previous settings.
        OpenAiCompatibleBaseUrl = "https://openrouter.ai/api/v1";
        OpenAiCompatibleModel = "openrouter/free";
        OpenAiCompatibleProfile = "auto";
        OpenAiCompatibleTestResult = string.Empty;
    }

    [RelayCommand]
    private async Task TestOpenAiCompatibleAsync(CancellationToken ct = default)
    {
        // There is no empty-key early return here. The resolved key goes to the completion client
        // as it is, and that client decides how to report it.
        var key = !string.IsNullOrWhiteSpace(OpenAiCompatibleApiKey)
            ? OpenAiCompatibleApiKey
            : _credentials.GetCredential(OpenAiCompatibleResource);
        OpenAiCompatibleTestResult = "Testing...";
        try
        {
            var client = _httpClientFactory.CreateClient("OpenAiCompatible");
            // A temporary preferences object is built from the current form fields, so the test
            // uses unsaved edits rather than stored preferences.
            var preferences = new UserPreferences
            {
                OpenAiCompatibleBaseUrl = OpenAiCompatibleBaseUrl,
                OpenAiCompatibleModel = OpenAiCompatibleModel,
                OpenAiCompatibleProfile = OpenAiCompatibleProfile,
                OpenAiCompatibleDenyDataCollection = OpenAiCompatibleDenyDataCollection,
            };

            // The probe asks for a JSON object that must contain only a string "summary" property.
            // This checks that the endpoint honours the requested response format, not just that
            // it answers.
            var schemaResult = await OpenAiCompatibleCompletionClient.SendAsync(
                client,
                preferences,
                key,
                "Return a JSON object with summary set to ok.",
                40,
                "pelvazo_connection_test",
                """{"type":"object","properties":{"summary":{"type":"string"}},"required":["summary"],"additionalProperties":false}""",
                _logger,
                ct);

            // On success, the label depends on IsOpenRouter and the routed model is added when
            // present. For example, OpenRouter routed to model m gives "Structured output works
            // via m.". On failure the client's message is used, or "Test failed: {Kind}." if that
            // message is null.
            OpenAiCompatibleTestResult = schemaResult.Kind == OpenAiCompatibleCompletionKind.Success
                ? (OpenAiCompatibleCompletionClient.IsOpenRouter(preferences) ? "Structured output" : "JSON response") +
                  " works" +
                  (string.IsNullOrWhiteSpace(schemaResult.RoutedModel) ? string.Empty : " via " + schemaResult.RoutedModel) +
                  "."
                : (schemaResult.Message ?? $"Test failed: {schemaResult.Kind}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OpenAiCompatibleTestResult = "Error: " + ex.Message;
        }
    }

    // ── Diagnostics ───────────────────────────────────────────────────────

    private void LoadAudioDevices()
    {
        // The device list is rebuilt as a whole from the provider each time, so it keeps only the
        // Id and Name of each device.
        AvailableOutputDevices = new ObservableCollection<AudioDeviceItem>(
            _audioOutputDeviceProvider.GetDevices()
                .Select(device => new AudioDeviceItem(device.Id, device.Name)));
    }

    private void OnWarmupPairCompleted(int totalPairs)
    {
        // This callback can run off the UI thread, so the update is queued on the dispatcher. If
        // there is no current Application, nothing is updated.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Each progress event sets the running flag again, so the page shows a run as active
            // even if it was not started from TriggerWarmup.
            IsWarmupRunning = true;
            // The seed counters are read when the queued action runs, not when the event was
            // raised. For example, 3 of 10 seeds and 12345 pairs shows "Running: 3/10 seeds,
            // 12,345 pairs", with the group separator taken from the current culture.
            WarmupStatus = $"Running: {_warmupService.SeedsProcessed}/{_warmupService.SeedsTotal} seeds, {totalPairs:N0} pairs";
        });
    }

    private void OnWarmupCompleted()
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            IsWarmupRunning = false;
            WarmupStatus = "Idle (last run succeeded)";
            // Local time is stored as text with minute precision for display.
            LastWarmupTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        });
    }

    // ── Spotify OAuth2 ────────────────────────────────────────────────────

    private async Task LoadSpotifyConnectionStatusAsync(CancellationToken ct)
    {
        try
        {
            // A non-empty user name means the stored connection still works.
            var userName = await _spotifyConnector.GetConnectedUserNameAsync(ct);
            if (!string.IsNullOrEmpty(userName))
            {
                IsSpotifyConnected = true;
                SpotifyConnectionStatus = "Connected as " + userName;
            }
            else if (_credentials.HasCredential("PelvaZo:SpotifyRefreshToken"))
            {
                IsSpotifyConnected = false;
                SpotifyConnectionStatus = "Connection expired — reconnect";
            }
            else
            {
                IsSpotifyConnected = false;
                SpotifyConnectionStatus = "Not connected";
            }
        }
        catch
        {
            IsSpotifyConnected = false;
            SpotifyConnectionStatus = "Not connected";
        }
    }
}
