/*
 * Checks an Ollama server from the settings screen and reports the outcome as text in
 * OllamaTestResult. The command uses the "Ollama" named client and calls /api/version first,
 * returning early on a non-success status. It then calls /api/tags and looks for the entered
 * metadata model in the returned list.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : Presentation.ViewModels.SettingsViewModelBase
{
    [RelayCommand]
    private async Task TestOllamaConnectionAsync(CancellationToken ct)
    {
        OllamaTestResult = "Testing...";
        try
        {
            using var client = _httpClientFactory.CreateClient("Ollama");
            var baseUrl = OllamaBaseUrl?.TrimEnd('/') ?? "http://localhost:11434";

            // 1. Check Server Reachability
            var versionResp = await client.GetAsync($"{baseUrl}/api/version", ct);
            if (!versionResp.IsSuccessStatusCode)
            {
                // A 404, for example, shows "Failed: HTTP 404".
                OllamaTestResult = $"Failed: HTTP {(int)versionResp.StatusCode}";
                return;
            }

            // 2. Check Tag Availability (Does the model exist?)
            var tagsResp = await client.GetFromJsonAsync<OllamaTagsResponse>($"{baseUrl}/api/tags", ct);

            // The tags request has already run by this point, so a failure there is reported as an
            // error even when no model is entered.
            var selectedModel = OllamaMetadataSuggestionModel?.Trim();
            if (string.IsNullOrWhiteSpace(selectedModel))
            {
                OllamaTestResult = "Connected successfully. Enter a metadata model to enable AI suggestions.";
                return;
            }

            // A model counts as installed on an exact match or a tagged match, so "llama3" matches
            // "llama3:latest". A null response or null list gives false.
            var hasModel = tagsResp?.Models?.Any(m =>
                string.Equals(m.Name, selectedModel, StringComparison.OrdinalIgnoreCase) ||
                (m.Name?.StartsWith($"{selectedModel}:", StringComparison.OrdinalIgnoreCase) ?? false)) == true;

            OllamaTestResult = hasModel
                ? $"Connected successfully. Model '{selectedModel}' is installed."
                : $"Connected successfully. Model '{selectedModel}' was not found; pull it first.";
        }
        catch (Exception ex)
        {
            // Failures such as cancellation through ct or bad JSON become an error message and do
            // not escape the command.
            OllamaTestResult = $"Error: {ex.Message}";
        }
    }
}
